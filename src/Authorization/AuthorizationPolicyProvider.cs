using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Authorization.Infrastructure;

namespace EvreNia.OpenIddict.Web.Authorization;

/// <summary>
/// Dynamic Policy provider for permission policies
/// </summary>
public class AuthorizationPolicyProvider : IAuthorizationPolicyProvider
{
	private readonly string _authenticationScheme;

	/// <summary>
	/// Every policy built by this provider authenticates with this single scheme.
	/// </summary>
	public AuthorizationPolicyProvider( string authScheme )
	{
		_authenticationScheme = authScheme;
	}

	/// <summary>
	/// Get the default policy with the validation of the scheme given in the constructor.
	/// </summary>
	/// <returns></returns>
	public Task<AuthorizationPolicy> GetDefaultPolicyAsync()
	{
		var policy = new AuthorizationPolicyBuilder( _authenticationScheme )
			.RequireAuthenticatedUser()
			.Build();

		return Task.FromResult( policy );
	}


	// When a policy is directly set in the Controller or Actions,
	// this method is called and is used to add an "IAuthorizationRequirement"
	// to the policy
	public Task<AuthorizationPolicy?> GetPolicyAsync( string policyName )
	{
		// A policy named "Permission:orders.read" becomes an OperationAuthorizationRequirement
		// named "orders.read". The prefix is matched ignoring case, but the rest of the name keeps
		// its case.
		if ( policyName.StartsWith( "Permission:", StringComparison.OrdinalIgnoreCase ) )
		{
			var permission = policyName.Substring( "Permission:".Length );
			var policy = new AuthorizationPolicyBuilder( _authenticationScheme )
			{
				Requirements = { new OperationAuthorizationRequirement { Name = permission } }
			};
			return Task.FromResult<AuthorizationPolicy?>( policy.Build() );
		}

		// Any other policy name resolves to no policy.
		return Task.FromResult<AuthorizationPolicy?>( null );
	}

	/// <summary>
	/// if not specified we don't apply any fallback policy for the request
	/// </summary>
	/// <returns></returns>
	public Task<AuthorizationPolicy?> GetFallbackPolicyAsync()
	{
		// if we ever want a fallback policy for all requests that do not define the one we want, we can do it here ...
		return Task.FromResult<AuthorizationPolicy?>( null );
	}
}
