// Stand-in for the maker's EvreNia.Core.Security library.
namespace EvreNia.Core.Security.Authentication;

public enum TokenTypeEnum
{
    RefreshToken,
    AccessToken,
    IdToken,
}
