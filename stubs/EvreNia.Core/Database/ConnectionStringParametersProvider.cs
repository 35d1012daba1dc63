// Stand-in for the maker's EvreNia.Core.Database library.
using EvreNia.Core.EntityFramework;
using Microsoft.Extensions.Configuration;

namespace EvreNia.Core.Database;

public interface IConnectionStringParametersProvider
{
    ConnectionStringParameters ConnectionStringParameters { get; }
}

/// <summary>
/// Reads the first entry of the "Database:ConnectionStrings" configuration section.
/// </summary>
public class ConnectionStringParametersProvider : IConnectionStringParametersProvider
{
    public ConnectionStringParametersProvider(IConfiguration configuration)
    {
        var databaseOptions = new DatabaseOptions();
        configuration.GetSection("Database").Bind(databaseOptions);
        ConnectionStringParameters = databaseOptions.ConnectionStrings.FirstOrDefault() ??
            throw new InvalidOperationException("Database:ConnectionStrings has no entry.");
    }

    public ConnectionStringParameters ConnectionStringParameters { get; }
}
