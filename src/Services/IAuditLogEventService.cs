/*
 * Declares audit-log writes for login success and failure, logout and token revocation; the
 * messages default to empty.
 */
namespace EvreNia.OpenIddict.Web.Services;

public interface IAuditLogEventService
{
	void CreateLoginSuccessLog( string subjectId );

	void CreateLoginFailureLog( string subjectId, string message = "" );

	void CreateLogoutLog( string subjectId, string message = "" );

	void CreateTokenRevokedLog( string clientId, string message = "" );
}
