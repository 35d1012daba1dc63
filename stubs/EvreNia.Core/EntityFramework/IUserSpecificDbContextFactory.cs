// Stand-in for the maker's EvreNia.Core.EntityFramework library.
using System.Data;

namespace EvreNia.Core.EntityFramework;

/// <summary>
/// Creates contexts that connect as one user type of the connection string, or over an open connection.
/// </summary>
public interface IUserSpecificDbContextFactory<out TContext> where TContext : Microsoft.EntityFrameworkCore.DbContext
{
    TContext CreateDbContext(string userType);

    TContext CreateDbContext(IDbConnection dbConnection);
}
