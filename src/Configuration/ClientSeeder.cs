/*
 * Seeds the OpenIddict store when the host starts: it migrates the database, then creates or
 * updates one scope per distinct configured scope and one public application per distinct client
 * id. The scope descriptors are built once in the constructor from the settings. Both passes run
 * in one DI scope, so their managers share the same scoped services. Each entry is looked up by
 * name or client id first, so running again brings stored rows in line with the configuration
 * instead of adding duplicates.
 */
using OpenIddict.Abstractions;
using OpenIddict.EntityFrameworkCore.Models;
using EvreNia.OpenIddict.Web.Configuration.Models;
using Microsoft.EntityFrameworkCore;
using EvreNia.Core.EntityFramework;

namespace EvreNia.OpenIddict.Web.Configuration;

public class ClientSeeder : IHostedService
{
	private readonly OpenIddictSettings _oidSettings;
	private readonly IEnumerable<OpenIddictScopeDescriptor> _scopeDescriptors;
	private readonly IServiceProvider _serviceProvider;

	public ClientSeeder( IServiceProvider serviceProvider, OpenIddictSettings oidSettings )
	{
		_serviceProvider = serviceProvider;
		_oidSettings = oidSettings;
		// This is a lazy Select over a cached list, so each enumeration builds fresh descriptors.
		// A scope listed in ScopeClaimRelations gets its claims as resources; any other scope gets
		// its own name as its only resource.
		_scopeDescriptors = _oidSettings.GetScopeDescriptors();
	}


	public async Task StartAsync( CancellationToken cancellationToken )
	{
		using var scope = _serviceProvider.CreateScope();
		// Migration has to finish before the managers query the scope and application tables, or
		// those lookups could run against a schema that does not exist yet.
		var context = scope.ServiceProvider.GetRequiredService<IUserSpecificDbContextFactory<DbContext.OpenIddictDbContext>>().CreateDbContext( DbContextLifeTime.DbMigrator );
		await context.Database.MigrateAsync( cancellationToken );

		await PopulateScopes( scope, cancellationToken );
		await PopulateInternalApps( scope, cancellationToken );
	}

	/// <summary>
	/// There is nothing to release, because seeding is finished once StartAsync completes.
	/// </summary>
	public Task StopAsync( CancellationToken cancellationToken ) => Task.CompletedTask;

	private async ValueTask PopulateScopes( IServiceScope scope, CancellationToken cancellationToken )
	{
		var scopeManager = scope.ServiceProvider.GetRequiredService<IOpenIddictScopeManager>();

		foreach ( var scopeDescriptor in _scopeDescriptors )
		{
			var scopeEntity = ( await scopeManager.FindByNameAsync( scopeDescriptor.Name, cancellationToken ) ) as OpenIddictEntityFrameworkCoreScope;
			// A null result means no scope with this name is stored. Otherwise the stored entity
			// is overwritten from the descriptor, so configuration changes reach existing rows.
			if ( scopeEntity == null )
			{
				await scopeManager.CreateAsync( scopeDescriptor, cancellationToken );
			}
			else
			{
				await scopeManager.UpdateAsync( scopeEntity, scopeDescriptor, cancellationToken );
			}
		}
	}

	private async ValueTask PopulateInternalApps( IServiceScope scopeService, CancellationToken cancellationToken )
	{
		var appManager = scopeService.ServiceProvider.GetRequiredService<IOpenIddictApplicationManager>();

		var appDescriptorsFromClients = CreateAppDescriptorsFromClients();

		foreach ( var appDescriptor in appDescriptorsFromClients )
		{
			// Manage existing apps in the database
			var existingClient = await appManager.FindByClientIdAsync( appDescriptor.ClientId, cancellationToken );
			if ( existingClient == null )
			{
				// Create new clients
				await appManager.CreateAsync( appDescriptor, cancellationToken );
			}
			else
			{
				// Update existing clients
				await appManager.UpdateAsync( existingClient, appDescriptor, cancellationToken );
			}
		}
	}


	private List<OpenIddictApplicationDescriptor> CreateAppDescriptorsFromClients()
	{
		// Duplicate client ids are dropped by their trimmed value, ignoring case, and the first
		// entry wins, so " web " and "WEB" collapse to one client whose id is "web".
		return _oidSettings.Clients.DistinctBy( c => c.Id.Trim(), StringComparer.InvariantCultureIgnoreCase ).Select( client =>
		{
			// Convert scopes to OpenIddict permissions
			var clientScopes = client.Scopes.Select( scope => OpenIddictConstants.Permissions.Prefixes.Scope + scope.Trim() ).ToList();

			// Every client is public, with the password and refresh-token grants and the same
			// endpoint and standard scope permissions. Only the configured scopes differ: for
			// example, scope " orders " adds the scope permission prefix followed by "orders".
			var appDesc = new OpenIddictApplicationDescriptor()
			{
				ClientId = client.Id.Trim(),
				ClientType = OpenIddictConstants.ClientTypes.Public,
				Permissions =
					{
						OpenIddictConstants.Permissions.Endpoints.Token,
						OpenIddictConstants.Permissions.Endpoints.Revocation,
						OpenIddictConstants.Permissions.Endpoints.Introspection,
						OpenIddictConstants.Permissions.Endpoints.EndSession,

						OpenIddictConstants.Permissions.GrantTypes.Password,
						OpenIddictConstants.Permissions.GrantTypes.RefreshToken,

						OpenIddictConstants.Permissions.Scopes.Email,
						OpenIddictConstants.Permissions.Scopes.Profile,
						OpenIddictConstants.Permissions.Scopes.Phone,
						OpenIddictConstants.Permissions.Scopes.Roles,
					}
			};
			clientScopes.ForEach( clientScope => appDesc.Permissions.Add( clientScope ) );

			return appDesc;
		} ).ToList();
	}
}
