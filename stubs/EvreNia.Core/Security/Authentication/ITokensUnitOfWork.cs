// Stand-in for the maker's EvreNia.Core.Security library.
namespace EvreNia.Core.Security.Authentication;

/// <summary>
/// Lists, deletes and revokes the stored tokens.
/// </summary>
public interface ITokensUnitOfWork
{
    Task<List<OpenIddictEntityFrameworkCoreTokenDto>> GetAllTokens(TokenTypeEnum type = TokenTypeEnum.RefreshToken, CancellationToken cancellationToken = default);

    Task<List<OpenIddictEntityFrameworkCoreTokenDto>> GetAllActiveTokens(TokenTypeEnum type = TokenTypeEnum.RefreshToken, CancellationToken cancellationToken = default);

    Task RemoveUserTokens(string userId, TokenTypeEnum type = TokenTypeEnum.RefreshToken, CancellationToken cancellationToken = default);

    Task RemoveToken(string tokenId, CancellationToken cancellationToken = default);

    Task RevokeUserTokens(string userId, CancellationToken cancellationToken = default);
}
