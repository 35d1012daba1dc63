// Stand-in for the maker's EvreNia.Core.EntityFramework library.
namespace EvreNia.Core.EntityFramework;

public enum EfCoreProvider
{
    Npgsql,
    SqlServer,
}
