/*
 * Signs users in against either the local Identity store or LDAP, builds the claims principal that
 * OpenIddict issues access tokens from, and signs users out by revoking their tokens.
 * LoginUserAsync finds and screens the account, ValidateUser picks LDAP or password checking by
 * the user's UseADAuthentication flag, and each outcome is written to both the logger and the
 * audit event service. SetUserClaims and UpdateUserClaims build the principal from current account
 * data, while LogoutUser relies on ITokensUnitOfWork for revocation.
 */
using EvreNia.Core.Entities;
using EvreNia.Core.Web.Account;
using EvreNia.Core.Security.Authentication;
using EvreNia.Ldap;
using EvreNia.OpenIddict.Web.Helpers;
using EvreNia.OpenIddict.Web.Configuration.Models;
using Microsoft.AspNetCore.Identity;
using OpenIddict.Abstractions;
using OpenIddict.Server.AspNetCore;
using System.Collections.Immutable;
using System.Security.Claims;
using static OpenIddict.Abstractions.OpenIddictConstants;

namespace EvreNia.OpenIddict.Web.Services
{
    public class InternalUserService : IInternalUserService
    {
        private const string IsAdUserClaim = "is_ad_user";
        private readonly IAccountManager _accountManager;
        private readonly IAuditLogEventService _auditLogService;
        private readonly OpenIddictSettings _openIddictSettings;
        private readonly ILdapService _ldapService;
        private readonly ILogger<InternalUserService> _logger;
        private readonly IOpenIddictScopeManager _scopeManager;
        private readonly SignInManager<ApplicationUser> _signInManager;
        private readonly ITokensUnitOfWork _tokenManager;
        public InternalUserService(IAccountManager accountManager,
            ILdapService ldapService,
            IOpenIddictScopeManager scopeManager,
            SignInManager<ApplicationUser> signInManager,
            ILogger<InternalUserService> logger,
            IAuditLogEventService auditLogService,
            OpenIddictSettings openIddictSettings,
            ITokensUnitOfWork tokenManager)
        {
            _accountManager = accountManager;
            _ldapService = ldapService;
            _scopeManager = scopeManager;
            _signInManager = signInManager;
            _logger = logger;
            _auditLogService = auditLogService;
            _openIddictSettings = openIddictSettings;
            _tokenManager = tokenManager;
        }

        /// <summary>
        /// Returns the user with a null error on success, or a null user with one of the
        /// AuthLogConstants messages. An unknown or disabled account is rejected before any
        /// password or LDAP check, so it never counts toward lockout.
        /// </summary>
        public async Task<(ApplicationUser? User, string? Error)> LoginUserAsync(string userName, string password)
        {
            ArgumentNullException.ThrowIfNull(userName);
            ArgumentNullException.ThrowIfNull(password);

            var user = await _accountManager.GetUserByUserNameAsync(userName);
            if (user == null)
            {
                // No account exists, so the user name is logged in place of the subject id.
                LogLoginFailure(userName, userName, AuthLogConstants.INVALID_CREDENTIALS);
                return (null, AuthLogConstants.INVALID_CREDENTIALS);
            }

            if (!user.IsEnabled)
            {
                LogLoginFailure(userName, userName, AuthLogConstants.INACTIVE_USER);
                return (null, AuthLogConstants.INACTIVE_USER);
            }

            return await ValidateUser(user, userName, password);
        }

        public async Task<ClaimsPrincipal> SetUserClaims(string grantType, IImmutableList<string> scopes, ApplicationUser user)
        {

            // Guid.Parse throws FormatException when the user's Id is not a GUID.
            var permissions = await _accountManager.GetUserAndRoleClaims(Guid.Parse(user.Id));

            var roleClaims = (await _accountManager.GetUserRolesAsync(user))
                .Select(r => new Claim(Claims.Role, r));

            // Null user fields become empty strings, so every claim is present with a value.
            var claims = new List<Claim>
            {
                new(Claims.Subject, user.Id ?? ""),
                new(Claims.Name, user.UserName ?? ""), //Current user name
                new(Claims.Email, user.Email ?? ""),
                new(Claims.PhoneNumber, user.PhoneNumber ?? ""),
                new("fullname", user.FullName ?? ""),
                new(Claims.AuthenticationMethodReference, grantType ?? ""),
                new(IsAdUserClaim, user.UseADAuthentication ? "true" : "false"),
            };

            claims.AddRange(permissions);
            claims.AddRange(roleClaims);

            // Every claim, including permissions and roles, is sent to the access token only.
            claims.ForEach(c => c.SetDestinations(Destinations.AccessToken));
            // Naming Claims.Name and Claims.Role as the name and role types makes Identity.Name
            // and IsInRole read these claims.
            var claimsIdentity = new ClaimsIdentity(OpenIddictServerAspNetCoreDefaults.AuthenticationScheme, Claims.Name, Claims.Role);
            claimsIdentity.AddClaims(claims);
            var claimsPrincipal = new ClaimsPrincipal(claimsIdentity);
            claimsPrincipal.SetScopes(scopes);

            // For example, an AccessTokenLifetimeSeconds of 3600 makes the principal expire one
            // hour after this call, in UTC.
            claimsPrincipal.SetExpirationDate(GetExpirationDateTime());
            // This must run after SetScopes, because the audience resources are looked up from the
            // scopes already on the principal.
            claimsPrincipal.SetResources(await GetAudResources(claimsPrincipal));
            return claimsPrincipal;
        }

        /// <summary>
        /// Rebuilds the principal from the stored user found by the subject claim while keeping the
        /// granted scopes, so role or permission changes made since the last token show up in the
        /// new one.
        /// </summary>
        public async Task<ClaimsPrincipal> UpdateUserClaims(string grantType, ClaimsPrincipal claimsPrincipal)
        {
            var scopes = claimsPrincipal.GetScopes();
            var userId = claimsPrincipal.GetClaim(Claims.Subject);
            var user = await _accountManager.GetUserByIdAsync(userId);

            return await SetUserClaims(grantType, scopes, user);
        }

        /// <summary>
        /// Revokes every valid token of the user regardless of type, then writes the logout audit
        /// entry.
        /// </summary>
        public async Task LogoutUser(string userId)
        {
            if (userId == null)
            {
                throw new ArgumentNullException(nameof(userId));
            }

            // Tokens are revoked before the user is looked up, so revocation happens even when no
            // account matches the id.
            await _tokenManager.RevokeUserTokens(userId);
            // When no user is found, the id itself stands in for the user name in the log line.
            LogLogout((await _accountManager.GetUserByIdAsync(userId))?.UserName ?? userId, userId);
        }

        private async Task<(ApplicationUser? User, string? Error)> ValidateUser(ApplicationUser user, string userName, string password)
        {
            // The UseADAuthentication flag on the user picks the path, and each path writes its
            // own audit entry.
            var (success, error) = user.UseADAuthentication
                ? ValidateAdUser(userName, password, user.Id)
                : await ValidateInternalUser(user, userName, password);

            // On success the user is loaded again together with roles, and the first tuple item is
            // returned.
            return success
                ? ((await _accountManager.GetUserAndRolesAsync(user.Id))?.Item1, null)
                : (null, error);
        }

        private (bool IsSucceeded, string? Error) ValidateAdUser(string userName, string password, string subjectId)
        {
            // An account marked for AD is refused outright when AD is turned off in settings, even
            // if the credentials would be valid.
            if (!_openIddictSettings.UseAdAuthentication)
            {
                LogLoginFailure(userName, subjectId, AuthLogConstants.AD_NOT_ENABLED);
                return (false, AuthLogConstants.AD_NOT_ENABLED);
            }

            var ldapLoginResult = _ldapService.LogInUser(userName, password);

            // Each LDAP result is mapped to its own message, and any result not listed falls to
            // the unexpected-error message.
            switch (ldapLoginResult)
            {
                case LdapService.LdapLoginError.Success:
                    LogLoginSuccess(userName, subjectId);
                    return (true, null);
                case LdapService.LdapLoginError.ADUnavailable:
                    LogLoginFailure(userName, subjectId, AuthLogConstants.AD_UNAVAILABLE);
                    return (false, AuthLogConstants.AD_UNAVAILABLE);
                case LdapService.LdapLoginError.WrongCredentials:
                    LogLoginFailure(userName, subjectId, AuthLogConstants.INVALID_CREDENTIALS);
                    return (false, AuthLogConstants.INVALID_CREDENTIALS);
                case LdapService.LdapLoginError.ADLockedOutUser:
                    LogLoginFailure(userName, subjectId, AuthLogConstants.AD_LOCKED_OUT);
                    return (false, AuthLogConstants.AD_LOCKED_OUT);
                default:
                    LogLoginFailure(userName, subjectId, AuthLogConstants.AD_UNEXPECTED_ERROR);
                    return (false, AuthLogConstants.AD_UNEXPECTED_ERROR);
            }

        }

        private async ValueTask<(bool IsSucceeded, string? Error)> ValidateInternalUser(ApplicationUser user, string userName, string password)
        {
            // Passing true for lockoutOnFailure makes Identity count this failed attempt toward
            // lockout.
            var passwordResult = await _signInManager.CheckPasswordSignInAsync(user, password, true);
            if (passwordResult?.Succeeded == true)
            {
                LogLoginSuccess(userName, user.Id);
                return (true, null);
            }
            else if (passwordResult?.IsLockedOut == true)
            {
                LogLoginFailure(userName, user.Id, AuthLogConstants.APP_LOCKED_OUT);
                return (false, AuthLogConstants.APP_LOCKED_OUT);
            }
            else if (passwordResult?.IsNotAllowed == true)
            {
                LogLoginFailure(userName, user.Id, AuthLogConstants.NOT_ALLOWED);
                return (false, AuthLogConstants.NOT_ALLOWED);
            }

            // A result that failed without lockout or not-allowed, or a null result, is reported
            // as invalid credentials.
            LogLoginFailure(userName, user.Id, AuthLogConstants.INVALID_CREDENTIALS);
            return (false, AuthLogConstants.INVALID_CREDENTIALS);
        }
        /// <summary>
        /// The subject id may be null, and it is passed on to the audit entry as given.
        /// </summary>
        private void LogLoginFailure(string userName, string? subjectId, string message)
        {
            _logger.LogInformation($"Authentication failed for username: {userName}, reason: {message}");

            _auditLogService.CreateLoginFailureLog(subjectId, message);
        }

        private void LogLoginSuccess(string userName, string subjectId)
        {
            _logger.LogInformation($"Credentials validated for username: {userName}");
            _auditLogService.CreateLoginSuccessLog(subjectId);
        }

        private void LogLogout(string userName, string subjectId)
        {
            _logger.LogInformation($"User Logged out for username: {userName}");
            _auditLogService.CreateLogoutLog(subjectId, "");
        }

        private DateTime GetExpirationDateTime()
        {
            return DateTime.UtcNow.AddSeconds(_openIddictSettings.AccessTokenLifetimeSeconds);
        }

        private async Task<ImmutableArray<string>> GetAudResources(ClaimsPrincipal principal)
        {
            // Asks the scope manager for the resources tied to each granted scope, and these
            // become the token's audiences.
            return (await _scopeManager.ListResourcesAsync(principal.GetScopes()).ToArrayAsync()).ToImmutableArray();
        }
    }
}
