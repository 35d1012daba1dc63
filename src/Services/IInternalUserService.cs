using System.Collections.Immutable;
using EvreNia.Core.Entities;
using System.Security.Claims;

namespace EvreNia.OpenIddict.Web.Services;

/// <summary>
/// Service for Internal Members
/// </summary>
public interface IInternalUserService
{
	/// <summary>
	/// Generally used for internal authentication and also when logging in with AD
	/// </summary>
	/// <param name="userName"></param>
	/// <param name="password"></param>
	/// <returns></returns>
	Task<(ApplicationUser? User, string? Error)> LoginUserAsync( string userName, string password );


	/// <summary>
	/// Set claims when logging in
	/// </summary>
	/// <param name="grantType"></param>
	/// <param name="scopes"></param>
	/// <param name="user"></param>
	/// <returns></returns>
	Task<ClaimsPrincipal> SetUserClaims( string grantType, IImmutableList<string> scopes, ApplicationUser user );

	/// <summary>
	/// Update claims when refreshing a token
	/// </summary>
	/// <param name="grantType"></param>
	/// <param name="claimsPrincipal"></param>
	/// <returns></returns>
	Task<ClaimsPrincipal> UpdateUserClaims( string grantType, ClaimsPrincipal claimsPrincipal );


	/// <summary>
	/// The user id arrives as a string.
	/// </summary>
	Task LogoutUser( string userId );
}
