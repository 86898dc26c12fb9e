/*
 * Writes one audit event and, after it, a GDPR retention record that points at that event and its
 * customer. The command carries every event column, and the handler passes them to AuditSql
 * unchanged. It then records a retention period of seven years tagged with the trading-history and
 * portfolio categories. The event is inserted first because the retention row refers to it by
 * request.Id. Any failure in either insert is logged with the event's identifiers and rethrown to
 * the caller.
 */
using System.Data;
using ObleNor.BuildingBlocks.Time;
using Microsoft.Extensions.Logging;

namespace ObleNor.Modules.ModelOperations.Compliance;

public class LogAuditEventCommand
{
    /// <summary>
    /// A new GUID per command unless the caller sets one. It becomes both the audit event's key and
    /// the retention record's link to that event.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public string EventType { get; set; } = string.Empty;
    public string EntityType { get; set; } = string.Empty;
    public Guid EntityId { get; set; }
    public string ActorEmail { get; set; } = string.Empty;
    public string ActorRole { get; set; }
    public DateTime EventAt { get; set; }
    /// <summary>
    /// Defaults to SUCCESS. A caller recording a failed action sets it together with ErrorMessage.
    /// </summary>
    public string Result { get; set; } = "SUCCESS";
    public string? ErrorMessage { get; set; }
    public Dictionary<string, object> Details { get; set; }
    public string[] EvidenceLinks { get; set; }
    public string? IpAddress { get; set; }
    public string? UserAgent { get; set; }
    public Guid CorrelationId { get; set; }
    /// <summary>
    /// Nullable and passed as-is to the retention insert, so an event with no customer still gets a
    /// retention row.
    /// </summary>
    public Guid? CustomerId { get; set; }
}

public class LogAuditEventCommandHandler(
    IDbConnection db,
    AuditSql sql,
    IClock clock,
    ILogger<LogAuditEventCommandHandler> logger)
{
    public async Task Handle(LogAuditEventCommand request, CancellationToken ct)
    {
        try
        {
            await sql.InsertAuditEventAsync(
                db,
                request.Id,
                request.EventType,
                request.EntityType,
                request.EntityId,
                request.ActorEmail,
                request.ActorRole,
                request.EventAt,
                request.Result,
                request.ErrorMessage,
                request.Details,
                request.EvidenceLinks,
                request.IpAddress,
                request.UserAgent,
                request.CorrelationId,
                ct);

            // Measured from the clock's current UTC time, not from EventAt. A back-dated event is
            // therefore still kept for seven years from when it was logged.
            var retentionEndsAt = clock.UtcNow.UtcDateTime.AddYears(7);
            var dataCategories = new[] { GdprDataCategories.TradingHistory, GdprDataCategories.PortfolioData };
            // The retention record gets its own new GUID as its key, while request.Id ties it to
            // the event inserted just above.
            await sql.InsertGdprRetentionAsync(
                db,
                Guid.NewGuid(),
                request.Id,
                request.CustomerId,
                dataCategories,
                retentionEndsAt,
                ct);

            logger.LogInformation(
                "Audit event {EventId} logged: {EventType} for {EntityType} {EntityId}",
                request.Id,
                request.EventType,
                request.EntityType,
                request.EntityId);
        }
        catch (Exception ex)
        {
            logger.LogError(
                ex,
                "Failed to log audit event {EventId}: {EventType} for {EntityType} {EntityId}",
                request.Id,
                request.EventType,
                request.EntityType,
                request.EntityId);
            throw;
        }
    }
}
