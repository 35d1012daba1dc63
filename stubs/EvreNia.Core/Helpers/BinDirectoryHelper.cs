// Stand-in for the maker's EvreNia.Core.Helpers library.
namespace EvreNia.Core.Helpers;

public static class BinDirectoryHelper
{
    /// <summary>
    /// The folder that holds the application's binaries.
    /// </summary>
    public static string GetBinDirectory() => AppContext.BaseDirectory;
}
