/*
 * Defines string codes for authentication outcomes, grouped as user state, local lockout or bad
 * credentials, and AD results.
 */
namespace EvreNia.OpenIddict.Web.Helpers
{
	public static class AuthLogConstants
	{
		public const string INACTIVE_USER = "InactiveUser";
		public const string NOT_ALLOWED = "NotAllowed";

		public const string APP_LOCKED_OUT = "AppLockedOutUser";
		public const string INVALID_CREDENTIALS = "InvalidCredentials";

		public const string AD_LOCKED_OUT = "ADLockedOutUser";
		public const string AD_NOT_ENABLED = "ADNotEnabled";
		public const string AD_UNAVAILABLE = "ADUnavailable";
		public const string AD_UNEXPECTED_ERROR = "ADUnknownError";

	}
}
