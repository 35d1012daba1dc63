// Stand-in for the maker's EvreNia.Core.EntityFramework library.
namespace EvreNia.Core.EntityFramework;

/// <summary>
/// User types of a connection string that contexts are created for.
/// </summary>
public static class DbContextLifeTime
{
    /// <summary>
    /// The user that creates and migrates the database.
    /// </summary>
    public const string DbMigrator = "DbCreator";
}
