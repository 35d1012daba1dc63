/*
 * Creates OpenIddictDbContext instances on demand, either for a named user type through an
 * IConnectionStringBuilder resolved on each call, or over a connection the caller already holds.
 * Connection parameters and settings are captured once in the constructor, so every context from
 * one factory uses the same connection string entry.
 */
using EvreNia.Core.Database;
using EvreNia.Core.EntityFramework;
using EvreNia.OpenIddict.Web.Configuration.Models;
using EvreNia.OpenIddict.Web.Helpers;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Data;

namespace EvreNia.OpenIddict.Web.DbContext;

public class OpenIddictDbContextFactory : IUserSpecificDbContextFactory<OpenIddictDbContext>
{
    private readonly IServiceProvider _serviceProvider;
    private readonly ConnectionStringParameters _connectionStringParameters;
    private readonly OpenIddictSettings _oiSettings;

    public OpenIddictDbContextFactory(IServiceProvider serviceProvider,
        IConnectionStringParametersProvider connectionStringParametersProvider,
        OpenIddictSettings oiSettings)
    {
        _serviceProvider = serviceProvider;
        _connectionStringParameters = connectionStringParametersProvider.ConnectionStringParameters;
        _oiSettings = oiSettings;
    }

    public OpenIddictDbContext CreateDbContext(string userType)
    {
        // Resolved from the provider given to the constructor on every call rather than once.
        var connectionStringBuilder = _serviceProvider.GetRequiredService<IConnectionStringBuilder>();
        var optionsBuilder = new DbContextOptionsBuilder<OpenIddictDbContext>();

        optionsBuilder.SetupDbOptions(userType, connectionStringBuilder, _connectionStringParameters, _oiSettings);

        return new OpenIddictDbContext(optionsBuilder.Options);
    }

    /// <summary>
    /// Reuses the caller's connection; only the provider kind is taken from the stored parameters.
    /// </summary>
    public OpenIddictDbContext CreateDbContext(IDbConnection dbConnection)
    {
        var optionsBuilder = new DbContextOptionsBuilder<OpenIddictDbContext>();

        optionsBuilder.SetupDbOptions(dbConnection, _connectionStringParameters.EfCoreProvider, _oiSettings);

        return new OpenIddictDbContext(optionsBuilder.Options);
    }
}
