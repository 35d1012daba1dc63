/*
 * Covers token revocation: logout revokes every stored token of one user and sends HasLoggedOut
 * only to that user's hub connections, a revoked refresh token is refused at the token endpoint,
 * and ITokensUnitOfWork lists, removes and revokes tokens. TokenStatuses reads statuses straight
 * from the OpenIddict token table through a new scope. Connect opens a SignalR connection
 * authenticated with an access token and returns a TaskCompletionSource that the HasLoggedOut
 * message completes.
 */
using System.Net;
using EvreNia.Core.Security.Authentication;
using EvreNia.OpenIddict.Web.DbContext;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using OpenIddict.EntityFrameworkCore.Models;

namespace EvreNia.OpenIddict.Web.Tests;

public class RevocationTests
{
	private static async Task<List<string?>> TokenStatuses( ExampleHost host, string subject )
	{
		// A new scope gives a fresh DbContext, so the query sees the rows as currently stored and
		// not entities tracked earlier.
		using var scope = host.Services.CreateScope();
		return await scope.ServiceProvider.GetRequiredService<OpenIddictDbContext>().Set<OpenIddictEntityFrameworkCoreToken>()
			.Where( t => t.Subject == subject ).Select( t => t.Status ).ToListAsync();
	}

	private static async Task<(HubConnection Connection, TaskCompletionSource LoggedOut)> Connect( ExampleHost host, string accessToken )
	{
		var connection = new HubConnectionBuilder()
			.WithUrl( $"{host.Url}/hubs/notifications", options => options.AccessTokenProvider = () => Task.FromResult<string?>( accessToken ) )
			.Build();
		var loggedOut = new TaskCompletionSource();
		// TrySetResult keeps a repeated HasLoggedOut message from throwing on an already completed
		// source.
		connection.On( "HasLoggedOut", () => loggedOut.TrySetResult() );
		// The handler is registered before StartAsync, so a message arriving right after
		// connecting is not lost.
		await connection.StartAsync();
		return (connection, loggedOut);
	}

	[Fact]
	public async Task Logout_revokes_the_users_tokens_and_tells_its_connections()
	{
		using var host = new ExampleHost();
		var aliceId = await host.UserId( "alice" );
		var bobId = await host.UserId( "bob" );
		var aliceToken = ( await host.PasswordGrantAsync( "alice", "Alice-Pass1" ) ).Body.GetProperty( "access_token" ).GetString()!;
		// A second grant gives the first user more than one stored token, so Assert.All below
		// checks that each of them is revoked.
		await host.PasswordGrantAsync( "alice", "Alice-Pass1" );
		var bobToken = ( await host.PasswordGrantAsync( "bob", "Bob-Pass1" ) ).Body.GetProperty( "access_token" ).GetString()!;
		var (aliceConnection, aliceLoggedOut) = await Connect( host, aliceToken );
		var (bobConnection, bobLoggedOut) = await Connect( host, bobToken );

		// A logout without a token returns 401 and leaves the user's tokens valid.
		Assert.Equal( HttpStatusCode.Unauthorized, ( await host.PostAsync( "connect/logout", new() ) ).Status );
		Assert.Contains( "valid", await TokenStatuses( host, aliceId ) );

		Assert.Equal( HttpStatusCode.OK, ( await host.PostAsync( "connect/logout", new(), aliceToken ) ).Status );

		Assert.All( await TokenStatuses( host, aliceId ), status => Assert.Equal( "revoked", status ) );
		Assert.Contains( "valid", await TokenStatuses( host, bobId ) );
		// The Logout audit entry carries an empty string as data, unlike the Login entry, whose
		// data is null.
		Assert.Contains( ("Logout", (string?)"", (string?)aliceId), host.AuditEntries );
		// WaitAsync throws a TimeoutException if the message does not arrive within ten seconds.
		await aliceLoggedOut.Task.WaitAsync( TimeSpan.FromSeconds( 10 ) );
		// The half-second pause gives a wrongly sent message time to reach the second connection
		// before its source is checked.
		await Task.Delay( 500 );
		Assert.False( bobLoggedOut.Task.IsCompleted );
		await aliceConnection.DisposeAsync();
		await bobConnection.DisposeAsync();
	}

	[Fact]
	public async Task Revoked_refresh_token_is_refused()
	{
		using var host = new ExampleHost();
		var refreshToken = ( await host.PasswordGrantAsync( "alice", "Alice-Pass1" ) ).Body.GetProperty( "refresh_token" ).GetString()!;

		// The refresh token is revoked through the revocation endpoint under client web before it
		// is used.
		Assert.Equal( HttpStatusCode.OK, ( await host.PostAsync( "connect/revocation", new() { ["token"] = refreshToken, ["client_id"] = "web" } ) ).Status );

		var (status, body) = await host.PostAsync( "connect/token", new()
		{
			["grant_type"] = "refresh_token", ["client_id"] = "web", ["refresh_token"] = refreshToken,
		} );
		Assert.Equal( HttpStatusCode.BadRequest, status );
		Assert.Equal( "invalid_grant", body.GetProperty( "error" ).GetString() );
	}

	[Fact]
	public async Task Token_administration_lists_removes_and_revokes()
	{
		using var host = new ExampleHost();
		var bobId = await host.UserId( "bob" );
		using var scope = host.Services.CreateScope();
		var tokens = scope.ServiceProvider.GetRequiredService<OpenIddictDbContext>().Set<OpenIddictEntityFrameworkCoreToken>();
		// Deleting the second user's existing rows first means the single grant below leaves a
		// known set of tokens.
		await tokens.Where( t => t.Subject == bobId ).ExecuteDeleteAsync();
		await host.PasswordGrantAsync( "bob", "Bob-Pass1" );
		var unitOfWork = scope.ServiceProvider.GetRequiredService<ITokensUnitOfWork>();

		// Without a type argument, exactly one of this user's rows is returned, and it is the
		// refresh token, while the typed call below still finds an access token for the same user.
		var refreshToken = Assert.Single( await unitOfWork.GetAllTokens(), t => t.Subject == bobId );
		Assert.Equal( ("refresh_token", "valid"), (refreshToken.Type, refreshToken.Status) );
		// ExecuteUpdateAsync writes straight to the database; the expiry one day in the past makes
		// the token expired while the row stays, so it remains in GetAllTokens but drops out of
		// GetAllActiveTokens.
		await tokens.Where( t => t.Id == refreshToken.Id ).ExecuteUpdateAsync( s => s.SetProperty( t => t.ExpirationDate, DateTime.UtcNow.AddDays( -1 ) ) );
		Assert.Contains( await unitOfWork.GetAllTokens(), t => t.Id == refreshToken.Id );
		Assert.DoesNotContain( await unitOfWork.GetAllActiveTokens(), t => t.Id == refreshToken.Id );
		Assert.Contains( await unitOfWork.GetAllActiveTokens( TokenTypeEnum.AccessToken ), t => t.Subject == bobId );

		await unitOfWork.RemoveToken( refreshToken.Id! );
		// A second removal of the same id throws ArgumentException with this message.
		Assert.Equal( "The token with the provided Id was not found.",
			( await Assert.ThrowsAsync<ArgumentException>( () => unitOfWork.RemoveToken( refreshToken.Id! ) ) ).Message );

		await unitOfWork.RemoveUserTokens( bobId, TokenTypeEnum.AccessToken );
		// Once the user's access tokens are removed, a repeat call finds none and throws.
		Assert.Equal( "Couldn't find any tokens for the user.",
			( await Assert.ThrowsAsync<ArgumentException>( () => unitOfWork.RemoveUserTokens( bobId, TokenTypeEnum.AccessToken ) ) ).Message );

		await unitOfWork.RevokeUserTokens( bobId );
		// Exactly one row of this user remains, and its status is revoked.
		Assert.Equal( ["revoked"], await tokens.Where( t => t.Subject == bobId ).Select( t => t.Status ).ToListAsync() );
	}
}
