/*
 * Turns sign-in, failed sign-in, sign-out and token revocation into audit entries by handing the
 * injected IAuditLogService a fixed event type, an identifier stored as the subject and, for all
 * but success, a message stored as event data. The event types are built by
 * AuditLogEventType.Create on every property read and are not cached. The caller decides which
 * identifier goes into the subject field.
 */
using EvreNia.Core.AuditLogging;

namespace EvreNia.OpenIddict.Web.Services
{
    public class AuditLogEventService : IAuditLogEventService
    {
        /// <summary>
        /// A new event type is created from its name each time this getter runs, and the same holds
        /// for the three below.
        /// </summary>
        private static AuditLogEventType Login
        {
            get
            {
                return AuditLogEventType.Create("Login");
            }
        }

        private static AuditLogEventType LoginFailure
        {
            get
            {
                return AuditLogEventType.Create("LoginFailure");
            }
        }

        private static AuditLogEventType Logout
        {
            get
            {
                return AuditLogEventType.Create("Logout");
            }
        }

        private static AuditLogEventType TokenRevoked
        {
            get
            {
                return AuditLogEventType.Create("TokenRevoked");
            }
        }

        private readonly IAuditLogService _auditLogService;

        public AuditLogEventService(IAuditLogService auditLogService)
        {
            _auditLogService = auditLogService;
        }

        public void CreateLoginSuccessLog(string subjectId)
        {
            // Success entries carry no event data, only the event type and subject.
            _auditLogService.CreateLog(Login, subjectId: subjectId);
        }

        public void CreateLoginFailureLog(string subjectId, string message = "")
        {
            this._auditLogService.CreateLog(eventType: LoginFailure, eventData: message, subjectId: subjectId);
        }

        public void CreateLogoutLog(string subjectId, string message = "")
        {
            this._auditLogService.CreateLog(eventType: Logout, eventData: message, subjectId: subjectId);
        }

        public void CreateTokenRevokedLog(string clientId, string message = "")
        {
            // The client id goes into the subject field, so revocation entries are keyed by client
            // rather than by user.
            this._auditLogService.CreateLog(eventType: TokenRevoked, eventData: message, subjectId: clientId);
        }
    }
}
