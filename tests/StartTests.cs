/*
 * Checks host startup: migration and seeding create each client and scope once, even when two
 * configured client ids differ only in case and spaces and the host starts twice. It also checks
 * that the discovery document advertises the logout endpoint and that the design-time DbContext
 * factory handles its arguments. ReadSeededRows opens its own Npgsql connection from the host's
 * connection-string services and reads applications and scopes through the user-specific context
 * factory.
 */
using System.Data;
using EvreNia.Core.Database;
using EvreNia.Core.EntityFramework;
using EvreNia.OpenIddict.Web.DbContext;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;
using OpenIddict.EntityFrameworkCore.Models;

namespace EvreNia.OpenIddict.Web.Tests;

public class StartTests
{
	/// <summary>
	/// " web " and "WEB" match after trimming and ignoring case; the second entry also brings the
	/// openid scope.
	/// </summary>
	private static readonly Dictionary<string, string?> DuplicateClients = new()
	{
		["OpenIddict:Clients:0:Id"] = " web ",
		["OpenIddict:Clients:1:Id"] = "WEB",
		["OpenIddict:Clients:1:Scopes:0"] = "openid",
	};

	private static async Task<(List<string> ClientIds, List<string> ScopeNames)> ReadSeededRows( ExampleHost host )
	{
		var services = host.Services;
		var parameters = services.GetRequiredService<IConnectionStringParametersProvider>().ConnectionStringParameters;
		// The "Default" connection is built from the same parameters the host uses.
		var connectionString = services.GetRequiredService<IConnectionStringBuilder>().BuildConnectionString( parameters, "Default" );
		await using var connection = new NpgsqlConnection( connectionString );
		await connection.OpenAsync();

		// The cast to IDbConnection selects the factory overload that takes an existing
		// connection.
		await using var context = services.GetRequiredService<IUserSpecificDbContextFactory<OpenIddictDbContext>>().CreateDbContext( (IDbConnection)connection );
		var clientIds = await context.Set<OpenIddictEntityFrameworkCoreApplication>().Select( a => a.ClientId! ).ToListAsync();
		var scopeNames = await context.Set<OpenIddictEntityFrameworkCoreScope>().Select( s => s.Name! ).ToListAsync();
		return (clientIds, scopeNames);
	}

	[Fact]
	public async Task Start_migrates_and_seeds_clients_and_scopes_once()
	{
		List<string> clientIds, scopeNames;
		using ( var host = new ExampleHost( DuplicateClients ) )
		{
			(clientIds, scopeNames) = await ReadSeededRows( host );

			using var client = new HttpClient();
			var discovery = await client.GetStringAsync( $"{host.Url}/.well-known/openid-configuration" );
			// The exact substring, spacing included, requires both this URL and this JSON
			// formatting.
			Assert.Contains( "\"end_session_endpoint\": \"http://localhost:57990/connect/logout\"", discovery );
		}

		// Only one stored client id matches "web" after trimming and ignoring case, so the two
		// configured clients collapse into one row, and the next check requires that row to be
		// exactly "web".
		Assert.Single( clientIds, id => id.Trim().Equals( "web", StringComparison.OrdinalIgnoreCase ) );
		Assert.Contains( "web", clientIds );
		foreach ( var scope in new[] { "openid", "profile", "email", "roles", "offline_access", "bralator_csoport_api" } )
		{
			Assert.Single( scopeNames, scope );
		}

		// A second start with the same settings must add no rows; ordering both lists makes the
		// comparison independent of row order.
		using ( var host = new ExampleHost( DuplicateClients ) )
		{
			var again = await ReadSeededRows( host );
			Assert.Equal( clientIds.Order(), again.ClientIds.Order() );
			Assert.Equal( scopeNames.Order(), again.ScopeNames.Order() );
		}
	}

	[Fact]
	public void Design_time_factory_refuses_bad_arguments()
	{
		var factory = new OpenIddictDbContextDesignTimeFactory();

		// An empty argument array is refused before any provider is chosen.
		Assert.StartsWith( "Invalid number of arguments.", Assert.Throws<ArgumentException>( () => factory.CreateDbContext( [] ) ).Message );
		Assert.Equal( "ConnectionString with name=SqlServer cannot be found.",
			Assert.Throws<InvalidOperationException>( () => factory.CreateDbContext( ["SqlServer"] ) ).Message );

		// EF Core migration ids end with the migration name after an underscore, hence the suffix
		// check.
		using var context = factory.CreateDbContext( ["Npgsql"] );
		Assert.Contains( context.Database.GetMigrations(), migration => migration.EndsWith( "_InitialCreate" ) );
	}
}
