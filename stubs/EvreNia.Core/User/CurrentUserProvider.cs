// Stand-in for the maker's EvreNia.Core.User library.
using EvreNia.Core.Abstractions;
using Microsoft.AspNetCore.Http;

namespace EvreNia.Core.User;

/// <summary>
/// Reads the user id from the "sub" claim of the current request's user.
/// </summary>
public class CurrentUserProvider : ICurrentUserProvider
{
    private readonly IHttpContextAccessor _httpContextAccessor;

    public CurrentUserProvider(IHttpContextAccessor httpContextAccessor)
    {
        _httpContextAccessor = httpContextAccessor;
    }

    public Guid UserId => Guid.Parse(_httpContextAccessor.HttpContext?.User.FindFirst("sub")?.Value ??
        throw new InvalidOperationException("The current request has no user."));
}
