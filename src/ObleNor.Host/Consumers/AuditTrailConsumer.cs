/*
 * Turns outbox messages into append-only rows of compliance.operation_audit_trail. ConsumeAsync
 * passes each message to MapEventToAuditEntry, whose switch gives each of thirteen event types an
 * entity type. ParseAuditEntry then reads the entity id from the JSON payload and builds an
 * AuditEntryMap. A null result from either step makes ConsumeAsync return without writing
 * anything. Otherwise one INSERT runs on a newly opened connection. Insert failures are logged and
 * rethrown, while mapping failures are only logged.
 */
using ObleNor.BuildingBlocks.Data;
using ObleNor.BuildingBlocks.Reliability;
using Dapper;
using ObleNor.Host.Jobs;
using Microsoft.Extensions.Logging;

namespace ObleNor.Host.Consumers;

/// <summary>
/// Consumer: Audit Trail
/// Action: Log auditable outbox events to compliance.operation_audit_trail table as an append-only record
/// </summary>
public sealed class AuditTrailConsumer : IOutboxEventConsumer
{
    private readonly IDbConnectionFactory _connectionFactory;
    private readonly ILogger<AuditTrailConsumer> _logger;

    private static readonly Action<ILogger, string, Guid, string?, Exception?> LogEventConsumed =
        LoggerMessage.Define<string, Guid, string?>(
            LogLevel.Information,
            new EventId(1, nameof(LogEventConsumed)),
            "Audit trail: {EventType} for entity {EntityId} (correlation: {CorrelationId})");

    private static readonly Action<ILogger, string, Exception?> LogEventIgnored =
        LoggerMessage.Define<string>(
            LogLevel.Debug,
            new EventId(2, nameof(LogEventIgnored)),
            "Outbox event {EventType} does not map to audit trail (non-auditable)");

    public AuditTrailConsumer(
        IDbConnectionFactory connectionFactory,
        ILogger<AuditTrailConsumer> logger)
    {
        _connectionFactory = connectionFactory;
        _logger = logger;
    }

    public async Task ConsumeAsync(
        DapperOutboxMessageReader.OutboxMessageRow message,
        CancellationToken ct)
    {
        // Map outbox event types to audit entry event types
        var auditEntry = MapEventToAuditEntry(message);

        // Null covers two cases: an event type with no switch arm, and a payload whose entity id
        // could not be read. Both reach this debug message and return normally, so the caller sees
        // the message as handled.
        if (auditEntry == null)
        {
            // Event type doesn't map to an auditable action
            LogEventIgnored(_logger, message.EventType, null);
            return;
        }

        try
        {
            // Insert audit entry with on-conflict ignore (idempotent)
            await using var connection = await _connectionFactory.OpenAsync(ct);

            // detected_at comes from the message's OccurredAt, while published_at uses the
            // database clock. Details is sent as JSON text and cast by @Details::jsonb. ON
            // CONFLICT DO NOTHING has no conflict target, so a row that breaks any unique or
            // exclusion constraint is skipped instead of raising an error.
            await connection.ExecuteAsync(
                sql: """
                INSERT INTO compliance.operation_audit_trail
                (event_type, correlation_id, entity_type, entity_id, details, detected_at, published_at)
                VALUES (@EventType, @CorrelationId, @EntityType, @EntityId, @Details::jsonb, @DetectedAt, NOW())
                ON CONFLICT DO NOTHING
                """,
                param: new
                {
                    auditEntry.EventType,
                    auditEntry.CorrelationId,
                    auditEntry.EntityType,
                    auditEntry.EntityId,
                    Details = auditEntry.Details != null
                        ? System.Text.Json.JsonSerializer.Serialize(auditEntry.Details)
                        : null,
                    DetectedAt = message.OccurredAt
                });

            // The affected-row count from ExecuteAsync is not checked. This line therefore also
            // logs when ON CONFLICT skipped the row.
            LogEventConsumed(_logger, message.EventType, auditEntry.EntityId, message.CorrelationId, null);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to log audit trail for {EventType} {MessageId}",
                message.EventType, message.MessageId);
            throw; // Re-throw for outbox retry
        }
    }

    private AuditEntryMap? MapEventToAuditEntry(DapperOutboxMessageReader.OutboxMessageRow message)
    {
        // Each arm passes the incoming name unchanged as the audit event type and adds only the
        // entity type. String matching is exact and case-sensitive, so "trade_submitted" falls
        // through to null.
        return message.EventType switch
        {
            // Model lifecycle
            "APPROVAL_PROPOSED" => ParseAuditEntry(message, "APPROVAL_PROPOSED", "approval_proposal"),
            "APPROVAL_APPROVED" => ParseAuditEntry(message, "APPROVAL_APPROVED", "approval_proposal"),
            "APPROVAL_REJECTED" => ParseAuditEntry(message, "APPROVAL_REJECTED", "approval_proposal"),
            "MODEL_ACTIVATED" => ParseAuditEntry(message, "MODEL_ACTIVATED", "model"),
            "MODEL_DEACTIVATED" => ParseAuditEntry(message, "MODEL_DEACTIVATED", "model"),
            "SHADOW_RUN_COMPLETED" => ParseAuditEntry(message, "SHADOW_RUN_COMPLETED", "shadow_run"),

            // Execution
            "TRADE_SUBMITTED" => ParseAuditEntry(message, "TRADE_SUBMITTED", "trade"),
            "TRADE_CONFIRMED" => ParseAuditEntry(message, "TRADE_CONFIRMED", "trade"),
            "TRADE_FAILED" => ParseAuditEntry(message, "TRADE_FAILED", "trade"),

            // Sell
            "SELL_DECISION_MADE" => ParseAuditEntry(message, "SELL_DECISION_MADE", "sell_decision"),
            "SELL_EXECUTED" => ParseAuditEntry(message, "SELL_EXECUTED", "sell_decision"),

            // Reconciliation
            "RECONCILIATION_STARTED" => ParseAuditEntry(message, "RECONCILIATION_STARTED", "reconciliation"),
            "RECONCILIATION_COMPLETED" => ParseAuditEntry(message, "RECONCILIATION_COMPLETED", "reconciliation"),

            // Not auditable
            _ => null
        };
    }

    /// <summary>
    /// Any exception during parsing is caught below. The method then returns null, so a bad payload
    /// never reaches the insert and never causes a rethrow.
    /// </summary>
    private AuditEntryMap? ParseAuditEntry(DapperOutboxMessageReader.OutboxMessageRow message,
        string auditEventType, string entityType)
    {
        try
        {
            // Parse generic payload to extract entity ID
            using var doc = System.Text.Json.JsonDocument.Parse(message.PayloadJson);
            var root = doc.RootElement;

            // Try multiple ID property name patterns
            var entityId = root.TryGetProperty("id", out var idProp) ? Guid.Parse(idProp.GetString()!) :
                          root.TryGetProperty("entityId", out var entityIdProp) ? Guid.Parse(entityIdProp.GetString()!) :
                          root.TryGetProperty("proposalId", out var proposalIdProp) ? Guid.Parse(proposalIdProp.GetString()!) :
                          Guid.Empty;

            // This is reached when none of the three properties exist, or when the id that was
            // found parses to the all-zero Guid.
            if (entityId == Guid.Empty)
            {
                _logger.LogWarning("Could not extract entity ID from {EventType} payload", message.EventType);
                return null;
            }

            return new AuditEntryMap
            {
                EventType = auditEventType,
                EntityType = entityType,
                EntityId = entityId,
                CorrelationId = Guid.TryParse(message.CorrelationId, out var correlationId)
                    ? correlationId
                    : Guid.Empty,
                Details = new Dictionary<string, object>
                {
                    ["originatingEventType"] = message.EventType,
                    ["payloadHash"] = message.PayloadHash,
                    ["schemaVersion"] = message.SchemaVersion
                }
            };
        }
        catch (Exception ex)
        {
            // This catch handles malformed JSON, a non-string id (GetString throws), a JSON null
            // id (Guid.Parse throws on null) and text that is not a GUID. The message is logged
            // here and then reported as ignored by ConsumeAsync, so it is not retried.
            _logger.LogError(ex, "Failed to parse audit entry for {EventType}", message.EventType);
            return null;
        }
    }

    /// <summary>
    /// Carries values from parsing to the insert. The property names double as the SQL parameter
    /// names through the anonymous object in ConsumeAsync.
    /// </summary>
    private sealed class AuditEntryMap
    {
        public string EventType { get; set; } = string.Empty;
        public string EntityType { get; set; } = string.Empty;
        public Guid EntityId { get; set; }
        public Guid CorrelationId { get; set; }
        public Dictionary<string, object>? Details { get; set; }
    }
}
