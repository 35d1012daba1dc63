// Stand-in for the maker's EvreNia.Core.Entities library.
using Microsoft.AspNetCore.Identity;

namespace EvreNia.Core.Entities;

public class ApplicationUser : IdentityUser
{
    public string? FullName { get; set; }

    public bool IsEnabled { get; set; }

    /// <summary>
    /// The user signs in against the directory instead of a local password.
    /// </summary>
    public bool UseADAuthentication { get; set; }
}
