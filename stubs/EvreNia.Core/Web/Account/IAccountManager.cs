// Stand-in for the maker's EvreNia.Core.Web library.
using System.Security.Claims;
using EvreNia.Core.Entities;

namespace EvreNia.Core.Web.Account;

/// <summary>
/// Reads users, their roles and their claims from the account store.
/// </summary>
public interface IAccountManager
{
    Task<ApplicationUser?> GetUserByUserNameAsync(string userName);

    Task<ApplicationUser?> GetUserByIdAsync(string userId);

    Task<(ApplicationUser User, IList<string> Roles)?> GetUserAndRolesAsync(string userId);

    Task<IList<string>> GetUserRolesAsync(ApplicationUser user);

    /// <summary>
    /// The user's own claims followed by the claims of each of its roles.
    /// </summary>
    Task<List<Claim>> GetUserAndRoleClaims(Guid userId);
}
