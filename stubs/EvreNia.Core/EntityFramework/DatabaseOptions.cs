// Stand-in for the maker's EvreNia.Core.EntityFramework library.
namespace EvreNia.Core.EntityFramework;

/// <summary>
/// The "Database" configuration section.
/// </summary>
public class DatabaseOptions
{
    public List<ConnectionStringParameters> ConnectionStrings { get; set; } = new();
}

/// <summary>
/// One named connection string: the provider, the server part and the users that may connect.
/// </summary>
public class ConnectionStringParameters
{
    public string ConnectionStringName { get; set; } = "";

    public EfCoreProvider EfCoreProvider { get; set; }

    /// <summary>
    /// The connection string without user name and password, e.g. "Host=localhost;Database=security".
    /// </summary>
    public string ConnectionString { get; set; } = "";

    public List<ConnectionStringUser> Users { get; set; } = new();
}

public class ConnectionStringUser
{
    /// <summary>
    /// The user type, e.g. "Default" or "DbCreator".
    /// </summary>
    public string Type { get; set; } = "";

    public string UserName { get; set; } = "";

    public string Password { get; set; } = "";
}
