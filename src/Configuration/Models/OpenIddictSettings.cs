using EvreNia.Core.EntityFramework;
using EvreNia.Core.Web.ApplicationStartup.Models;
using EvreNia.OpenIddict.Web.Configuration.Validators;
using FluentValidation;
using Microsoft.Extensions.Configuration;
using OpenIddict.Abstractions;

namespace EvreNia.OpenIddict.Web.Configuration.Models;

/// <summary>
/// One client entry from configuration. Its Id and Scopes are trimmed where they are used.
/// </summary>
public record OpenIddictSettingsClient
{
	/// <summary>
	/// Client id - used in Front and Back part to identify API
	/// </summary>
	public required string Id { get; init; }

	/// <summary>
	/// Name of available scopes for front or api
	/// </summary>
	public required HashSet<string> Scopes { get; init; }
}

/// <summary>
/// Settings bound from the "OpenIddict" configuration section. IsDevelopment and Host come from
/// environment options rather than from that section.
/// </summary>
public record OpenIddictSettings
{
	public const string OpenIddict = "OpenIddict";
	public string ApiName { get; init; }
	public string ApiFriendlyName { get; init; }

	/// <summary>
	/// Lifetime of the access token ( JWT bearer ) in Seconds
	/// </summary>
	public int AccessTokenLifetimeSeconds { get; init; }

	public bool IsDevelopment { get; set; }

	public string Host { get; set; }

	/// <summary>
	/// Flag to activate authentication through the Active Directory
	/// </summary>
	public bool UseAdAuthentication { get; init; } = false;

	/// <summary>
	/// Provide the provider as a Key and the Assembly name as a value for the migration
	/// </summary>
	public Dictionary<EfCoreProvider, string> AssemblyNames { get; set; } = new()
	{
		{ EfCoreProvider.Npgsql, "EvreNia.OpenIddict.Npgsql" },
		{ EfCoreProvider.SqlServer, "EvreNia.OpenIddict.SqlServer" },
	};

	/// <summary>
	/// Mandatory list for the OpenIddict client. It contains all the Fronts and all the APIs that can be accessed by a User
	/// </summary>
	public List<OpenIddictSettingsClient> Clients { get; init; } = new();

	/// <summary>
	/// List of the supported scopes for the frontend and the API
	/// </summary>
	internal HashSet<string> SupportedScopes { get; } = new()
	{
		OpenIddictConstants.Scopes.OpenId,
		OpenIddictConstants.Scopes.Profile,
		OpenIddictConstants.Scopes.Phone,
		OpenIddictConstants.Scopes.Email,
		OpenIddictConstants.Scopes.Roles,
		"bralator_csoport_api",
		OpenIddictConstants.Scopes.OfflineAccess,
		OpenIddictConstants.Scopes.OpenId,
	};

	/// <summary>
	/// Every claim listed here must appear in some ScopeClaimRelations set, or validation reports
	/// it as missing.
	/// </summary>
	internal HashSet<string> SupportedClaims { get; } = new()
	{
		# region OpenId Connect Scopes
		// https://tools.ietf.org/html/rfc7515
		"sub", //	REQUIRED. Identifier for the End-User at the Issuer.
		// https://openid.net/specs/openid-connect-core-1_0.html#ScopeClaims
		"name", //	OPTIONAL. End-User's full name in displayable form including all name parts, possibly including titles and suffixes, ordered according to the End-User's locale and preferences.
		"family_name", //	OPTIONAL. Surname(s) or last name(s) of the End-User. Note that in some cultures, people can have multiple family names or no family name; all can be present, with the names being separated by space characters.
		"given_name", //OPTIONAL. Given name(s) or first name(s) of the End-User. Note that in some cultures, people can have multiple given names; all can be present, with the names being separated by space characters.
		"middle_name", //OPTIONAL. Middle name(s) of the End-User. Note that in some cultures, people can have multiple middle names; all can be present, with the names being separated by space characters. Also note that in some cultures, middle names are not used.
		"nickname", //OPTIONAL. Casual name of the End-User that may or may not be the same as the given_name.
		"preferred_username", //OPTIONAL. Shorthand name by which the End-User wishes to be referred to at the RP. This value MAY be any valid JSON string including special characters such as @, /, or whitespace. The RP MUST NOT rely upon this value being unique, as discussed in Section 5.7.
		"profile", //OPTIONAL. URL of the End-User's profile page. The contents of this Web page SHOULD be about the End-User.
		"picture", //OPTIONAL. URL of the End-User's profile picture. This URL MUST refer to an image file (for example, a PNG, JPEG, or GIF image file), rather than to a Web page containing an image. Note that this URL SHOULD specifically reference a profile photo of the End-User suitable for displaying when describing the End-User, rather than an arbitrary photo taken by the End-User.
		"website", //OPTIONAL. URL of the End-User's Web page or blog. This Web page SHOULD contain information published by the End-User or an organization that the End-User is affiliated with.
		"gender", //OPTIONAL. End-User's gender. Values defined by this specification are female and male. Other values MAY be used when neither of the defined values are applicable.
		"birthdate", //OPTIONAL. End-User's birthday, represented as an ISO 8601:2004 [ISO8601‑2004] YYYY-MM-DD format. The year MAY be 0000, indicating that it is omitted. To represent only the year, YYYY format is allowed. Note that depending on the underlying platform's date related function, providing just year can result in varying month and day, so the implementers need to take this factor into account to correctly process the dates.
		"zoneinfo", //OPTIONAL. String from zoneinfo [zoneinfo] time zone database representing the End-User's time zone. For example, Europe/Paris or America/Los_Angeles.
		"locale", //OPTIONAL. End-User's locale, represented as a BCP47 [RFC5646] language tag. This is typically an ISO 639-1 Alpha-2 [ISO639‑1] language code in lowercase and an ISO 3166-1 Alpha-2 [ISO3166‑1] country code in uppercase, separated by a dash. For example, en-US or fr-CA. As a compatibility note, some implementations have used an underscore as the separator rather than a dash, for example, en_US; Relying Parties MAY choose to accept this locale syntax as well.
		"updated_at", //OPTIONAL. Time the End-User's information was last updated. Its value is a JSON number representing the number of seconds from 1970-01-01T0:0:0Z as measured in UTC until the date/time.
		# endregion

		"phone_number", //OPTIONAL. End-User's preferred telephone number. E.164 [E.164] is RECOMMENDED as the format of this Claim. If the phone number contains an extension, it is RECOMMENDED that the extension be represented using the RFC 3966 [RFC3966] extension syntax.
		"phone_number_verified", // OPTIONAL. True if the End-User's phone number has been verified; otherwise false.When this Claim Value is true, this means that the OP took affirmative steps to ensure that this phone number was controlled by the End-User at the time the verification was performed. The means by which a phone number is verified is context-specific, and dependent upon the trust framework or contractual agreements within which the parties are operating. When true, the phone_number Claim MUST be in E.164 format and any extensions MUST be represented in RFC 3966 format.
		"email", //OPTIONAL. End-User's preferred e-mail address. Its value MUST conform to the RFC 5322 [RFC5322] addr-spec syntax. The RP MUST NOT rely upon this value being unique, as discussed in Section 5.7.
		"email_verified", //OPTIONAL. True if the End-User's e-mail address has been verified; otherwise false. When this Claim Value is true, this means that the OP took affirmative steps to ensure that this e-mail address was controlled by the End-User at the time the verification was performed. The means by which an e-mail address is verified is context-specific, and dependent upon the trust framework or contractual agreements within which the parties are operating.

		"role",
		"permission",
		"is_ad_user",
	};

	/// <summary>
	/// Maps each scope to the claims it releases. GetScopeDescriptors uses these claim names as the
	/// scope's resources.
	/// </summary>
	internal Dictionary<string, HashSet<string>> ScopeClaimRelations { get; } = new()
	{
		[OpenIddictConstants.Scopes.OpenId] = new HashSet<string>
		{
			"sub",
		},
		[OpenIddictConstants.Scopes.Profile] = new HashSet<string>
		{
			"name",
			"family_name",
			"given_name",
			"middle_name",
			"nickname",
			"preferred_username",
			"profile",
			"picture",
			"website",
			"gender",
			"birthdate",
			"zoneinfo",
			"locale",
			"updated_at",
			"permission",
			"is_ad_user",
		},
		[OpenIddictConstants.Scopes.Phone] = new HashSet<string>
		{
			"phone_number",
			"phone_number_verified",
		},
		[OpenIddictConstants.Scopes.Email] = new HashSet<string>
		{
			"email",
			"email_verified",
		},
		[OpenIddictConstants.Scopes.Roles] = new HashSet<string>
		{
			"role",
		},
	};

	/// <summary>
	/// Generate the list of OpenIddictScopeDescriptor ( Scopes ) from the received clients
	/// </summary>
	/// <returns></returns>
	public IEnumerable<OpenIddictScopeDescriptor> GetScopeDescriptors()
	{
		// Only scopes that some client asks for become descriptors. A supported scope that no
		// client names is never seeded.
		return GetDistinctScopesFromClients().Select( scope =>
		{
			var scopeDescriptor = new OpenIddictScopeDescriptor
			{
				Name = scope
			};

			HashSet<string>? resources;
			// A scope with no claim relation, such as an API scope, uses its own name as its only
			// resource. For example, "api" yields Resources = { "api" }.
			if ( ScopeClaimRelations.TryGetValue( scope, out resources ) == false )
			{
				resources = new HashSet<string>() { scope };
			}

			scopeDescriptor.Resources.UnionWith( resources );

			return scopeDescriptor;
		} );
	}

	public static OpenIddictSettings CreateOpenIddictSettings( IConfigurationSection configSection, EnvironmentVariableOptions env )
	{
		if ( configSection.Key != OpenIddict )
		{
			throw new ArgumentException( "ConfigSection should be coming from the JSON property called: OpenIddict" );
		}

		OpenIddictSettings settings = new OpenIddictSettings()
		{
			IsDevelopment = env.IsDevelopmentEnvironment,
			Host = env.APP_HOST
		};

		// Bind runs after IsDevelopment and Host have been set, so the section can still override
		// them if it contains the same keys.
		configSection.Bind( settings );

		var validator = new OpenIddictSettingsValidator();
		// A failed rule throws a ValidationException that lists the failures' messages.
		validator.ValidateAndThrow( settings );

		return settings;
	}

	public List<string> GetClaimsNotConnectedToScopes()
	{
		var missingClaims = new List<string>();
		// Claims are compared with List.Contains, so the match is ordinal and case-sensitive.
		var claimsConnectedToScopes = ScopeClaimRelations.Values.SelectMany( v => v ).ToList();
		missingClaims.AddRange( SupportedClaims.Where( c => !claimsConnectedToScopes.Contains( c ) ) );
		return missingClaims;
	}

	/// <summary>
	/// Returns a list of scopes with no duplicates
	/// </summary>
	/// <returns></returns>
	private IEnumerable<string> GetDistinctScopesFromClients()
	{
		// Scopes are trimmed, then deduplicated with a case-sensitive comparison, so "Api" and
		// "api" stay separate scopes.
		return Clients.SelectMany( client => client.Scopes ).Select( scope => scope.Trim() ).Distinct().ToList();
	}
}
