// Stand-in for the maker's EvreNia.Core.AuditLogging library: each audit entry is written as one log line.
using Microsoft.Extensions.Logging;

namespace EvreNia.Core.AuditLogging;

public record AuditLogEventType(string Name)
{
    public static AuditLogEventType Create(string name) => new(name);
}

public interface IAuditLogService
{
    void CreateLog(AuditLogEventType eventType, string? eventData = null, string? subjectId = null);
}

public class AuditLogService : IAuditLogService
{
    private readonly ILogger<AuditLogService> _logger;

    public AuditLogService(ILogger<AuditLogService> logger)
    {
        _logger = logger;
    }

    public void CreateLog(AuditLogEventType eventType, string? eventData = null, string? subjectId = null)
    {
        _logger.LogInformation("Audit {EventType} subject={SubjectId} data={EventData}", eventType.Name, subjectId, eventData);
    }
}
