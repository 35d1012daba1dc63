/*
 * Checks the password and refresh-token grants: the claims and audience in a local user's access
 * token, sign-in through the directory when UseAdAuthentication is on, a refresh that rebuilds
 * claims from the stored user, and the refusal codes each written as a LoginFailure audit entry.
 * Access tokens are parsed with JsonWebToken only to read their claims.
 */
using System.Net;
using EvreNia.Core.Entities;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.IdentityModel.JsonWebTokens;

namespace EvreNia.OpenIddict.Web.Tests;

public class TokenTests
{
	/// <summary>
	/// The JsonWebToken constructor parses the token without validating its signature.
	/// </summary>
	private static JsonWebToken AccessToken( System.Text.Json.JsonElement body ) => new( body.GetProperty( "access_token" ).GetString() );

	[Fact]
	public async Task Password_grant_issues_tokens_for_a_local_user()
	{
		using var host = new ExampleHost();
		var userId = await host.UserId( "alice" );

		var (status, body) = await host.PasswordGrantAsync( "alice", "Alice-Pass1" );

		Assert.Equal( HttpStatusCode.OK, status );
		Assert.False( string.IsNullOrEmpty( body.GetProperty( "refresh_token" ).GetString() ) );
		var token = AccessToken( body );
		Assert.Equal( userId, token.Subject );
		Assert.Equal( "alice", token.GetClaim( "name" ).Value );
		Assert.Equal( "alice@example.com", token.GetClaim( "email" ).Value );
		Assert.Equal( "Alice Example", token.GetClaim( "fullname" ).Value );
		Assert.Equal( "false", token.GetClaim( "is_ad_user" ).Value );
		Assert.Equal( "Operator", token.GetClaim( "role" ).Value );
		Assert.Equal( "orders.read", token.GetClaim( "permission" ).Value );
		Assert.Contains( "bralator_csoport_api", token.Audiences );
		// The Login audit entry has null data and the user's id.
		Assert.Contains( ("Login", (string?)null, (string?)userId), host.AuditEntries );
	}

	[Fact]
	public async Task Password_grant_signs_in_a_directory_user_through_the_directory()
	{
		using ( var host = new ExampleHost( new() { ["OpenIddict:UseAdAuthentication"] = "true" } ) )
		{
			var (status, body) = await host.PasswordGrantAsync( "dora", "Directory-Pass1" );
			Assert.Equal( HttpStatusCode.OK, status );
			Assert.Equal( "true", AccessToken( body ).GetClaim( "is_ad_user" ).Value );

			// A wrong password for a directory user gives InvalidCredentials in the detail field.
			Assert.Equal( "InvalidCredentials", ( await host.PasswordGrantAsync( "dora", "Unused-Pass1" ) ).Body.GetProperty( "detail" ).GetString() );
		}

		// An empty Ldap account entry for this user makes the directory path answer ADUnavailable
		// instead of a sign-in.
		using ( var host = new ExampleHost( new() { ["OpenIddict:UseAdAuthentication"] = "true", ["Ldap:Accounts:dora"] = "" } ) )
		{
			Assert.Equal( "ADUnavailable", ( await host.PasswordGrantAsync( "dora", "Directory-Pass1" ) ).Body.GetProperty( "detail" ).GetString() );
		}
	}

	[Fact]
	public async Task Refresh_token_grant_rebuilds_the_claims_from_the_stored_user()
	{
		using var host = new ExampleHost();
		var (_, first) = await host.PasswordGrantAsync( "bob", "Bob-Pass1" );
		// The first token carries no role claim at all.
		Assert.False( AccessToken( first ).TryGetPayloadValue<string>( "role", out _ ) );

		// The role is created and assigned through the Identity managers in a scope disposed
		// before the refresh.
		using ( var scope = host.Services.CreateScope() )
		{
			var roleManager = scope.ServiceProvider.GetRequiredService<RoleManager<IdentityRole>>();
			await roleManager.CreateAsync( new IdentityRole( "Auditor" ) );
			var userManager = scope.ServiceProvider.GetRequiredService<UserManager<ApplicationUser>>();
			await userManager.AddToRoleAsync( ( await userManager.FindByNameAsync( "bob" ) )!, "Auditor" );
		}

		var (status, refreshed) = await host.PostAsync( "connect/token", new()
		{
			["grant_type"] = "refresh_token", ["client_id"] = "web", ["refresh_token"] = first.GetProperty( "refresh_token" ).GetString()!,
		} );

		Assert.Equal( HttpStatusCode.OK, status );
		// The refreshed token has the role added after the first grant, so its claims come from
		// the stored user and not from the earlier token.
		Assert.Equal( "Auditor", AccessToken( refreshed ).GetClaim( "role" ).Value );
	}

	[Fact]
	public async Task Password_grant_refusals_give_their_codes_and_failure_entries()
	{
		using var host = new ExampleHost();

		// Each refusal must be a 400 whose detail code also appears as the data of a LoginFailure
		// audit entry.
		async Task AssertRefused( string userName, string password, string code )
		{
			var (status, body) = await host.PasswordGrantAsync( userName, password );
			Assert.Equal( HttpStatusCode.BadRequest, status );
			Assert.Equal( code, body.GetProperty( "detail" ).GetString() );
			Assert.Contains( host.AuditEntries, entry => entry.Type == "LoginFailure" && entry.Data == code );
		}

		await AssertRefused( "alice", "Wrong-Pass1", "InvalidCredentials" );
		await AssertRefused( "nobody", "Alice-Pass1", "InvalidCredentials" );
		await AssertRefused( "carol", "Carol-Pass1", "InactiveUser" );
		// A directory user is refused with ADNotEnabled while UseAdAuthentication is off.
		await AssertRefused( "dora", "Directory-Pass1", "ADNotEnabled" );
		// Four failed attempts, for attempt values 1 to 4, come before the fifth, which must be
		// refused as AppLockedOutUser.
		for ( var attempt = 1; attempt < 5; attempt++ )
		{
			await host.PasswordGrantAsync( "erin", "Wrong-Pass1" );
		}
		await AssertRefused( "erin", "Wrong-Pass1", "AppLockedOutUser" );
	}
}
