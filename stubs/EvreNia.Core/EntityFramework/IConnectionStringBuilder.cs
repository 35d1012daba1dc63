// Stand-in for the maker's EvreNia.Core.EntityFramework library.
namespace EvreNia.Core.EntityFramework;

/// <summary>
/// Builds the connection string of one user type from the stored parameters.
/// </summary>
public interface IConnectionStringBuilder
{
    /// <summary>
    /// Turns the password as stored into the password to connect with.
    /// </summary>
    string GetPassword(string userType, string password);

    string BuildConnectionString(ConnectionStringParameters connectionStringParameters, string userType);
}
