// Stand-in for the maker's EvreNia.Core.Web library.
namespace EvreNia.Core.Web.ApplicationStartup.Models;

/// <summary>
/// Values the host takes from its environment: whether it runs in Development, and APP_HOST, the URL it is reached at.
/// </summary>
public class EnvironmentVariableOptions
{
    public bool IsDevelopmentEnvironment { get; set; }

    public string APP_HOST { get; set; } = "";
}
