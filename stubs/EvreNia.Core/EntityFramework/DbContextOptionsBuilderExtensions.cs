// Stand-in for the maker's EvreNia.Core.EntityFramework library.
using System.Data;
using System.Data.Common;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.Extensions.Logging;

namespace EvreNia.Core.EntityFramework;

/// <summary>
/// Points a context at its database provider, with the migrations assembly named for that provider.
/// Only Npgsql is served; SQL Server is not supported.
/// </summary>
public static class DbContextOptionsBuilderExtensions
{
    public static DbContextOptionsBuilder UseSqlProvider(this DbContextOptionsBuilder optionsBuilder,
        IConnectionStringBuilder connectionStringBuilder,
        ConnectionStringParameters connectionStringParameters,
        string userType,
        Dictionary<EfCoreProvider, string> assemblyNames)
    {
        var provider = connectionStringParameters.EfCoreProvider;
        ThrowIfNotSupported(provider);
        var connectionString = connectionStringBuilder.BuildConnectionString(connectionStringParameters, userType);
        // Contexts made outside the container have no logger: each migration they apply is still written out.
        optionsBuilder.LogTo(Console.WriteLine, new[] { RelationalEventId.MigrationApplying }, LogLevel.Information);
        return optionsBuilder.UseNpgsql(connectionString, o => o.MigrationsAssembly(assemblyNames[provider]));
    }

    public static DbContextOptionsBuilder UseSqlProvider(this DbContextOptionsBuilder optionsBuilder,
        IDbConnection dbConnection,
        EfCoreProvider provider,
        Dictionary<EfCoreProvider, string> assemblyNames)
    {
        ThrowIfNotSupported(provider);
        return optionsBuilder.UseNpgsql((DbConnection)dbConnection, o => o.MigrationsAssembly(assemblyNames[provider]));
    }

    private static void ThrowIfNotSupported(EfCoreProvider provider)
    {
        if (provider != EfCoreProvider.Npgsql)
        {
            throw new NotSupportedException($"{provider} is not supported.");
        }
    }
}
