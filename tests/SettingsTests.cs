/*
 * Checks that the OpenIddict configuration section binds and validates, and that the authorization
 * policy provider builds policies from permission names. Section lays per-test overrides over a
 * valid in-memory base, so each test changes only the keys it cares about.
 * CreateOpenIddictSettings binds the section together with the environment options and throws
 * FluentValidation's ValidationException carrying the validator's messages.
 */
using EvreNia.Core.Web.ApplicationStartup.Models;
using EvreNia.OpenIddict.Web.Authorization;
using EvreNia.OpenIddict.Web.Configuration.Models;
using FluentValidation;
using Microsoft.AspNetCore.Authorization.Infrastructure;
using Microsoft.Extensions.Configuration;

namespace EvreNia.OpenIddict.Web.Tests;

public class SettingsTests
{
	/// <summary>
	/// These values come back from the settings as IsDevelopment and Host.
	/// </summary>
	private static readonly EnvironmentVariableOptions Environment = new() { IsDevelopmentEnvironment = true, APP_HOST = "http://localhost:5000" };

	private static IConfigurationSection Section( Dictionary<string, string?> values )
	{
		// The client scope " orders_api " has surrounding spaces, yet the descriptors below are
		// keyed by "orders_api", so the spaces are trimmed before use.
		var baseValues = new Dictionary<string, string?>
		{
			["OpenIddict:ApiName"] = "orders_api",
			["OpenIddict:ApiFriendlyName"] = "Orders API",
			["OpenIddict:AccessTokenLifetimeSeconds"] = "600",
			["OpenIddict:Clients:0:Id"] = "web",
			["OpenIddict:Clients:0:Scopes:0"] = " orders_api ",
			["OpenIddict:Clients:0:Scopes:1"] = "profile",
		};
		foreach ( var (key, value) in values )
		{
			// The indexer adds new keys and replaces base keys; a null value leaves the key
			// without a value, as in the missing ApiName case.
			baseValues[key] = value;
		}
		return new ConfigurationBuilder().AddInMemoryCollection( baseValues ).Build().GetSection( OpenIddictSettings.OpenIddict );
	}

	[Fact]
	public void Good_section_is_bound_and_gives_scope_descriptors()
	{
		var settings = OpenIddictSettings.CreateOpenIddictSettings( Section( new() ), Environment );

		Assert.Equal( "orders_api", settings.ApiName );
		Assert.Equal( 600, settings.AccessTokenLifetimeSeconds );
		Assert.Equal( "http://localhost:5000", settings.Host );
		Assert.True( settings.IsDevelopment );

		// ToDictionary throws on a duplicate name, so this also checks that each scope yields one
		// descriptor.
		var descriptors = settings.GetScopeDescriptors().ToDictionary( d => d.Name! );
		Assert.Equal( new[] { "orders_api", "profile" }, descriptors.Keys.Order() );
		// The API scope's resources are just the API name, while profile lists claims such as
		// name.
		Assert.Equal( new[] { "orders_api" }, descriptors["orders_api"].Resources );
		Assert.Contains( "name", descriptors["profile"].Resources );
	}

	[Fact]
	public void Bad_sections_are_refused_with_the_validator_messages()
	{
		var missingApiName = Assert.Throws<ValidationException>( () =>
			OpenIddictSettings.CreateOpenIddictSettings( Section( new() { ["OpenIddict:ApiName"] = null } ), Environment ) );
		Assert.Contains( "ApiName configuration is missing from the OpenIddict section", missingApiName.Message );

		var settings = OpenIddictSettings.CreateOpenIddictSettings( Section( new() ), Environment );
		// The claim is added after creation and the validator is run directly, because no
		// ScopeClaimRelations entry links it to a scope.
		settings.SupportedClaims.Add( "department" );
		var unconnectedClaim = Assert.Throws<ValidationException>( () =>
			new Configuration.Validators.OpenIddictSettingsValidator().ValidateAndThrow( settings ) );
		Assert.Contains( "The following claims are missing from ScopeClaimRelations: department", unconnectedClaim.Message );
	}

	[Fact]
	public async Task Policy_provider_builds_default_and_permission_policies()
	{
		var provider = new AuthorizationPolicyProvider( "scheme" );

		var defaultPolicy = await provider.GetDefaultPolicyAsync();
		Assert.Equal( new[] { "scheme" }, defaultPolicy.AuthenticationSchemes );
		Assert.IsType<DenyAnonymousAuthorizationRequirement>( Assert.Single( defaultPolicy.Requirements ) );

		// A name with the permission: prefix yields a policy whose single requirement is named
		// after the rest of the string, here orders.read.
		var permissionPolicy = await provider.GetPolicyAsync( "permission:orders.read" );
		Assert.Equal( new[] { "scheme" }, permissionPolicy!.AuthenticationSchemes );
		Assert.Equal( "orders.read", Assert.IsType<OperationAuthorizationRequirement>( Assert.Single( permissionPolicy.Requirements ) ).Name );

		// Without the prefix no policy is built, and a null fallback policy leaves endpoints
		// without authorization metadata unrestricted.
		Assert.Null( await provider.GetPolicyAsync( "orders.read" ) );
		Assert.Null( await provider.GetFallbackPolicyAsync() );
	}
}
