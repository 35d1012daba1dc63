// Stand-in for the maker's EvreNia.Core.Web library: the account store is ASP.NET Identity over an
// EF Core in-memory database, filled from the host's "Accounts" settings.
using System.Security.Claims;
using EvreNia.Core.Entities;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace EvreNia.Core.Web.Account;

public class AccountDbContext : IdentityDbContext<ApplicationUser>
{
    public AccountDbContext(DbContextOptions<AccountDbContext> options) : base(options)
    {
    }
}

/// <summary>
/// One entry of the "Accounts" settings section.
/// </summary>
public class AccountSettings
{
    public string UserName { get; set; } = "";
    public string Password { get; set; } = "";
    public string? FullName { get; set; }
    public string? Email { get; set; }
    public bool IsEnabled { get; set; } = true;
    public bool UseADAuthentication { get; set; }
    public List<string> Roles { get; set; } = new();
    public List<string> Permissions { get; set; } = new();
}

public class AccountManager : IAccountManager
{
    public const string PermissionClaimType = "permission";

    private readonly UserManager<ApplicationUser> _userManager;
    private readonly RoleManager<IdentityRole> _roleManager;

    public AccountManager(UserManager<ApplicationUser> userManager, RoleManager<IdentityRole> roleManager)
    {
        _userManager = userManager;
        _roleManager = roleManager;
    }

    public Task<ApplicationUser?> GetUserByUserNameAsync(string userName) => _userManager.FindByNameAsync(userName);

    public Task<ApplicationUser?> GetUserByIdAsync(string userId) => _userManager.FindByIdAsync(userId);

    public async Task<(ApplicationUser User, IList<string> Roles)?> GetUserAndRolesAsync(string userId)
    {
        var user = await _userManager.FindByIdAsync(userId);
        return user == null ? null : (user, await _userManager.GetRolesAsync(user));
    }

    public Task<IList<string>> GetUserRolesAsync(ApplicationUser user) => _userManager.GetRolesAsync(user);

    public async Task<List<Claim>> GetUserAndRoleClaims(Guid userId)
    {
        var user = await _userManager.FindByIdAsync(userId.ToString()) ??
            throw new ArgumentException($"User {userId} was not found.", nameof(userId));

        var claims = (await _userManager.GetClaimsAsync(user)).ToList();
        foreach (var roleName in await _userManager.GetRolesAsync(user))
        {
            var role = await _roleManager.FindByNameAsync(roleName);
            if (role != null)
            {
                claims.AddRange(await _roleManager.GetClaimsAsync(role));
            }
        }

        return claims;
    }

    /// <summary>
    /// Creates the roles and users listed in the "Accounts" section, each user with its roles and
    /// its permissions as "permission" claims.
    /// </summary>
    public static async Task FillFromSettingsAsync(IServiceProvider serviceProvider, IConfiguration accountsSection)
    {
        using var scope = serviceProvider.CreateScope();
        var userManager = scope.ServiceProvider.GetRequiredService<UserManager<ApplicationUser>>();
        var roleManager = scope.ServiceProvider.GetRequiredService<RoleManager<IdentityRole>>();

        foreach (var account in accountsSection.Get<List<AccountSettings>>() ?? new())
        {
            if (await userManager.FindByNameAsync(account.UserName) != null)
            {
                continue;
            }

            foreach (var roleName in account.Roles.Where(r => !roleManager.Roles.Any(role => role.Name == r)))
            {
                ThrowOnFailure(await roleManager.CreateAsync(new IdentityRole(roleName)));
            }

            var user = new ApplicationUser
            {
                UserName = account.UserName,
                Email = account.Email,
                FullName = account.FullName,
                IsEnabled = account.IsEnabled,
                UseADAuthentication = account.UseADAuthentication,
            };
            ThrowOnFailure(await userManager.CreateAsync(user, account.Password));
            ThrowOnFailure(await userManager.AddToRolesAsync(user, account.Roles));
            ThrowOnFailure(await userManager.AddClaimsAsync(user, account.Permissions.Select(p => new Claim(PermissionClaimType, p))));
        }
    }

    private static void ThrowOnFailure(IdentityResult result)
    {
        if (!result.Succeeded)
        {
            throw new InvalidOperationException(string.Join(" ", result.Errors.Select(e => e.Description)));
        }
    }
}
