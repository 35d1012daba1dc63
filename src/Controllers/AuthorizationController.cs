/*
 * Handles the token and logout endpoints for OpenIddict. Exchange accepts only the password and
 * refresh-token grants, builds a principal through the user service and hands it to OpenIddict via
 * SignIn, which issues the tokens. Logout, for authenticated callers, ends the user's session in
 * the service, notifies their websocket connections and then signs out.
 */
using EvreNia.Core.Abstractions;
using EvreNia.Core.User;
using EvreNia.Core.Web.SignalR;
using EvreNia.OpenIddict.Web.Services;
using Microsoft.AspNetCore;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using OpenIddict.Abstractions;
using OpenIddict.Server.AspNetCore;

namespace EvreNia.OpenIddict.Web.Controllers;

/// <summary>
/// Controller-based login and token and logout
/// </summary>
public class AuthorizationController : Controller
{
	private readonly IInternalUserService _loginService;
	private ISignalR _signalR;
	private ICurrentUserProvider _currentUserProvider;

	public AuthorizationController( IInternalUserService loginService, ISignalR signalR, ICurrentUserProvider currentUserProvider )
	{
		_loginService = loginService;
		_signalR = signalR;
		_currentUserProvider = currentUserProvider;
	}


	[HttpPost("~/connect/token")]
	public async ValueTask<IActionResult> Exchange()
	{
		var request = HttpContext.GetOpenIddictServerRequest() ??
		              throw new InvalidOperationException("The OpenID Connect request cannot be retrieved.");


		if ( request.IsPasswordGrantType() )
		{
			var ( user, loginErrorReason ) = await _loginService.LoginUserAsync( request.Username, request.Password );
			// A null user means the login was rejected. The reason string goes back in a
			// validation-problem response, and no token is issued.
			if ( user == null )
			{
				return ValidationProblem( loginErrorReason );
			}

			var principal = await _loginService.SetUserClaims( request.GrantType, request.GetScopes(), user );
			return SignIn( principal, OpenIddictServerAspNetCoreDefaults.AuthenticationScheme );
		}
		else if ( request.IsRefreshTokenGrantType() )
		{
			// Authenticating against the OpenIddict server scheme yields the principal carried by
			// the submitted refresh token, and its claims are then rebuilt.
			var refreshTokenPrincipal = ( await HttpContext.AuthenticateAsync( OpenIddictServerAspNetCoreDefaults.AuthenticationScheme ) ).Principal;

			var principal = await _loginService.UpdateUserClaims( request.GrantType, refreshTokenPrincipal );
			return SignIn( principal, OpenIddictServerAspNetCoreDefaults.AuthenticationScheme );
		}


		throw new InvalidOperationException( "The specified grant type is not an active option for authorization." );
	}


	[Authorize]
	[HttpPost( "~/connect/logout" )]
	public async ValueTask<IActionResult> Logout()
	{
		// The id is converted to a string for the service, while the websocket call takes the
		// provider's id as it is.
		var userId = Convert.ToString( _currentUserProvider.UserId );
		await _loginService.LogoutUser( userId );

		await _signalR.SendToUserAsync( _currentUserProvider.UserId, WebsocketMethodType.HasLoggedOut.ToString() );


		await HttpContext.SignOutAsync();
		// Returning a SignOutResult will ask OpenIddict to redirect the user agent 
		return SignOut();
	}
}
