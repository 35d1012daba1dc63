/*
 * Builds an OpenIddictDbContext for EF Core design-time tools such as migrations, connecting as
 * the DbMigrator user of the connection string named by the single tool argument. Configuration is
 * layered from appsettings.json, then appsettings.Development.json, then an in-memory JSON stream,
 * with later sources overriding earlier ones. The Database and OpenIddict sections are bound to
 * option objects and handed to SetupDbOptions together with an
 * UnprotectedPasswordConnectionStringBuilder.
 */
using EvreNia.Core.EntityFramework;
using EvreNia.OpenIddict.Web.Configuration.Models;
using EvreNia.OpenIddict.Web.Helpers;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;
using Microsoft.Extensions.Configuration;
using System.IO;

namespace EvreNia.OpenIddict.Web.DbContext;

public class OpenIddictDbContextDesignTimeFactory : IDesignTimeDbContextFactory<OpenIddictDbContext>
{
    public OpenIddictDbContext CreateDbContext(string[] args)
    {
        // The single argument is matched against ConnectionStringName, so -Args Npgsql selects the
        // entry whose name is Npgsql.
        if (args.Length != 1)
        {
            throw new ArgumentException("Invalid number of arguments. EfCoreProvider (Npgsql or SqlServer) expected. Use -Args <EfCoreProvider>");
        }
        Console.WriteLine($"OpenIddictDbContextDesignTimeFactory started. args={string.Join(' ', args)}");
        var connectionStringName = args[0];

        var configuration = GetConfiguration();

        var databaseOptions = new DatabaseOptions();
        configuration.GetSection("Database").Bind(databaseOptions);

        var oiSettings = new OpenIddictSettings();
        configuration.GetSection("OpenIddict").Bind(oiSettings);

        var connectionStringParameters = databaseOptions.ConnectionStrings.FirstOrDefault(cs => cs.ConnectionStringName == connectionStringName) ??
            throw new InvalidOperationException($"ConnectionString with name={connectionStringName} cannot be found.");
        // All is true for an empty Users list, so a connection string with no users fails here
        // too.
        if (connectionStringParameters.Users.All(u => u.Type != DbContextLifeTime.DbMigrator))
        {
            throw new InvalidOperationException($"DbMigrator user in the ConnectionString with name={connectionStringName} cannot be found.");
        }

        var unprotectedPasswordConnectionStringBuilder = new UnprotectedPasswordConnectionStringBuilder();

        var optionsBuilder = new DbContextOptionsBuilder<OpenIddictDbContext>();
        optionsBuilder.SetupDbOptions(DbContextLifeTime.DbMigrator, unprotectedPasswordConnectionStringBuilder, connectionStringParameters, oiSettings);
        return new OpenIddictDbContext(optionsBuilder.Options);
    }

    private static IConfiguration GetConfiguration()
    {
        const string appSettingsJson = "appsettings.json";
        const string appSettingsDevelopmentJson = "appsettings.Development.json";

        // Build reads the stream, so disposing it when the method returns comes after its last
        // use.
        using var stream = GenerateHostStreamFromString();

        // AddJsonFile without the optional flag throws if either file is missing.
        var config = new ConfigurationBuilder()
            .AddJsonFile(appSettingsJson)
            .AddJsonFile(appSettingsDevelopmentJson)
            .AddJsonStream(stream)
            .Build();
        return config;
    }

    private static MemoryStream GenerateHostStreamFromString()
    {
        // Gives the OpenIddict section a fixed Host at design time; this source is added last, so
        // it overrides any Host in the JSON files.
        var hostJson = "{\"OpenIddict\": { \"Host\": \"http://localhost:57980\"}}";

        var ms = new MemoryStream();
        var sw = new StreamWriter(ms);
        sw.Write(hostJson);
        sw.Flush();
        // Flush pushes the buffered text into the stream, and rewinding lets the configuration
        // reader start at the first byte instead of the end.
        ms.Position = 0;

        return ms;
    }
}
