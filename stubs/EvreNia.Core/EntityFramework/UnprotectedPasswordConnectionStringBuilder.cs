// Stand-in for the maker's EvreNia.Core.EntityFramework library.
using Npgsql;

namespace EvreNia.Core.EntityFramework;

/// <summary>
/// Takes the passwords as they are stored; there is no password protection. Builds Npgsql connection strings.
/// </summary>
public class UnprotectedPasswordConnectionStringBuilder : IConnectionStringBuilder
{
    public string GetPassword(string userType, string password) => password;

    public string BuildConnectionString(ConnectionStringParameters connectionStringParameters, string userType)
    {
        var user = connectionStringParameters.Users.SingleOrDefault(u => u.Type == userType) ??
            throw new InvalidOperationException($"User of type {userType} is missing from the ConnectionString with name={connectionStringParameters.ConnectionStringName}.");

        return new NpgsqlConnectionStringBuilder(connectionStringParameters.ConnectionString)
        {
            Username = user.UserName,
            Password = GetPassword(userType, user.Password),
        }.ConnectionString;
    }
}
