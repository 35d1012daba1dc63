// Stand-in for the maker's EvreNia.Core.Security library.
namespace EvreNia.Core.Security.Authentication;

/// <summary>
/// A stored token as listed to callers.
/// </summary>
public class OpenIddictEntityFrameworkCoreTokenDto
{
    public string? Id { get; set; }

    public string? Subject { get; set; }

    public string? Type { get; set; }

    public string? Status { get; set; }

    public DateTime? CreationDate { get; set; }

    public DateTime? ExpirationDate { get; set; }
}
