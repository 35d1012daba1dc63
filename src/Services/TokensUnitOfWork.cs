/*
 * Lists, deletes and revokes OpenIddict tokens through the OpenIddict token manager, filtering by
 * token type, status, expiry and subject, and maps query results to DTOs with AutoMapper. The
 * enum-to-type-hint map turns the application's TokenTypeEnum into the type strings stored on each
 * token. Removal deletes token rows, while revocation only changes their status.
 */
using EvreNia.Core.Security.Authentication;
using AutoMapper;
using OpenIddict.Abstractions;
using OpenIddict.Core;
using OpenIddict.EntityFrameworkCore.Models;

namespace EvreNia.OpenIddict.Web.Services
{
    public class TokensUnitOfWork : ITokensUnitOfWork
    {
        private readonly OpenIddictTokenManager<OpenIddictEntityFrameworkCoreToken> _tokenManager;
        private readonly IMapper _mapper;

        /// <summary>
        /// Maps the three token kinds to OpenIddict's type strings, which are compared against each
        /// token's Type in the queries below.
        /// </summary>
        private readonly Dictionary<TokenTypeEnum, string> _tokenTypeReference = new()
        {
            { TokenTypeEnum.RefreshToken, OpenIddictConstants.TokenTypeHints.RefreshToken},
            { TokenTypeEnum.AccessToken, OpenIddictConstants.TokenTypeHints.AccessToken},
            { TokenTypeEnum.IdToken, OpenIddictConstants.TokenTypeHints.IdToken}
        };

        public TokensUnitOfWork(
            OpenIddictTokenManager<OpenIddictEntityFrameworkCoreToken> tokenManager,
            IMapper mapper)
        {
            _tokenManager = tokenManager;
            _mapper = mapper;
        }

        /// <summary>
        /// Returns tokens of the given type whose status is Valid, including those whose expiration
        /// date has already passed.
        /// </summary>
        public async Task<List<OpenIddictEntityFrameworkCoreTokenDto>> GetAllTokens(TokenTypeEnum type = TokenTypeEnum.RefreshToken, CancellationToken cancellationToken = default)
        {
            var allTokens = _tokenManager.ListAsync((tokens, _) =>
                    tokens.Where(t => t.Type == _tokenTypeReference[type] && t.Status == OpenIddictConstants.Statuses.Valid), (string?)null, cancellationToken);

            var allTokensList = await allTokens.ToListAsync(cancellationToken);
            return _mapper.Map<List<OpenIddictEntityFrameworkCoreTokenDto>>(allTokensList);
        }

        /// <summary>
        /// For example, a Valid token that expired ten seconds ago is listed by GetAllTokens but
        /// not here, and a token with no expiration date is never listed here.
        /// </summary>
        public async Task<List<OpenIddictEntityFrameworkCoreTokenDto>> GetAllActiveTokens(TokenTypeEnum type = TokenTypeEnum.RefreshToken, CancellationToken cancellationToken = default)
        {
            var allTokens = _tokenManager.ListAsync((tokens, _) =>
                tokens.Where(t => t.Type == _tokenTypeReference[type]
                    && t.Status == OpenIddictConstants.Statuses.Valid
                    && t.ExpirationDate.HasValue
                    && t.ExpirationDate > DateTime.UtcNow), (string?)null, cancellationToken);

            var allTokensList = await allTokens.ToListAsync(cancellationToken);
            return _mapper.Map<List<OpenIddictEntityFrameworkCoreTokenDto>>(allTokensList);
        }

        /// <summary>
        /// Deletes every token of the given type for the subject, whatever its status, and throws
        /// ArgumentException when none match.
        /// </summary>
        public async Task RemoveUserTokens(string userId, TokenTypeEnum type = TokenTypeEnum.RefreshToken, CancellationToken cancellationToken = default)
        {
            var tokens = _tokenManager.ListAsync((tokens, _) =>
                tokens.Where(t => t.Subject == userId && t.Type == _tokenTypeReference[type]), (string?)null, cancellationToken);

            var list = await tokens.ToListAsync(cancellationToken);
            if (!list.Any())
            {
                throw new ArgumentException("Couldn't find any tokens for the user.");
            }

            foreach (var token in list)
            {
                // Tokens are deleted one at a time, so a failure partway through leaves the
                // earlier deletions in place.
                await _tokenManager.DeleteAsync(token, cancellationToken);
            }
        }

        public async Task RemoveToken(string tokenId, CancellationToken cancellationToken = default)
        {
            var token = await _tokenManager.FindByIdAsync(tokenId, cancellationToken);
            if (token == null)
            {
                throw new ArgumentException("The token with the provided Id was not found.");
            }
            await _tokenManager.DeleteAsync(token, cancellationToken);
        }

        /// <summary>
        /// Unlike RemoveUserTokens, any token type matches, only Valid tokens are touched, and an
        /// empty result is not an error.
        /// </summary>
        public async Task RevokeUserTokens(string userId, CancellationToken cancellationToken = default)
        {
            var tokens = _tokenManager.ListAsync((tokens, _) =>
                tokens.Where(t => t.Subject == userId && t.Status == OpenIddictConstants.Statuses.Valid), (string?)null, cancellationToken);

            var list = await tokens.ToListAsync(cancellationToken);

            foreach (var token in list)
            {
                // Revoking marks the token's status as revoked and keeps the row. The boolean
                // TryRevokeAsync returns is discarded, and the loop goes on to the next token.
                await _tokenManager.TryRevokeAsync(token, cancellationToken);
            }
        }

    }
}
