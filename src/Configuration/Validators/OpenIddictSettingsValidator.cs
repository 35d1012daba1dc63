/*
 * Declares the FluentValidation rules that OpenIddictSettings must pass after binding.
 * CreateOpenIddictSettings runs them with ValidateAndThrow, so any failure throws with the listed
 * messages.
 */
using EvreNia.OpenIddict.Web.Configuration.Models;
using FluentValidation;

namespace EvreNia.OpenIddict.Web.Configuration.Validators;

public class OpenIddictSettingsValidator : AbstractValidator<OpenIddictSettings>
{
	public OpenIddictSettingsValidator()
	{
		RuleFor( settings => settings.ApiName )
			.NotEmpty()
			.WithMessage( "ApiName configuration is missing from the OpenIddict section" );

		RuleFor( settings => settings.ApiFriendlyName )
			.NotEmpty()
			.WithMessage( "ApiFriendlyName configuration is missing from the OpenIddict section" );

		// An int of 0 fails both NotEmpty and GreaterThan and gives two messages; a negative value
		// fails only GreaterThan.
		RuleFor( settings => settings.AccessTokenLifetimeSeconds )
			.NotEmpty()
			.WithMessage( "AccessTokenLifetimeSeconds configuration is missing from the OpenIddict section" )
			.GreaterThan( 0 )
			.WithMessage( "AccessTokenLifetimeSeconds configuration is less than 0" );
		
		RuleFor( settings => settings.UseAdAuthentication )
			.NotNull()
			.WithMessage( "UseAdAuthentication configuration is missing from the OpenIddict section" );

		RuleFor( settings => settings.Clients )
			.NotEmpty()
			.WithMessage( "Clients configuration is missing from the OpenIddict section" );

		// These three sets are fixed in OpenIddictSettings rather than bound from configuration,
		// so these rules only catch them being emptied in code.
		RuleFor( settings => settings.SupportedScopes )
			.NotEmpty()
			.WithMessage( "SupportedScopes configuration is missing from the OpenIddict section" );

		RuleFor( settings => settings.SupportedClaims )
			.NotEmpty()
			.WithMessage( "SupportedClaims configuration is missing from the OpenIddict section" );

		RuleFor( settings => settings.ScopeClaimRelations )
			.NotEmpty()
			.WithMessage( "ScopeClaimRelations configuration is missing from the OpenIddict section" );

		// Fails when any supported claim belongs to no scope. For example, removing "is_ad_user"
		// from the profile set produces the message ending in "is_ad_user".
		RuleFor( settings => settings.GetClaimsNotConnectedToScopes() )
			.Empty()
			.WithMessage( ( _, missingClaims ) => $"The following claims are missing from ScopeClaimRelations: {string.Join( ", ", missingClaims )}" );
	}
}
