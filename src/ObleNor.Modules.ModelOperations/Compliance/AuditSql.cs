/*
 * Reads and writes the compliance schema in PostgreSQL through Dapper, on a connection the caller
 * supplies. Audit events are written by InsertAuditEventAsync and read back by
 * QueryAuditEventsAsync or GetAuditEventByIdAsync; both read methods load the private
 * AuditEventRaw shape and convert it with ToAuditEvent. GDPR retention rows start as PENDING.
 * GetPendingGdprRetentionsAsync lists them once their deadline has passed, and MarkGdprPurgedAsync
 * moves them to PURGED per customer. RedactAuditEventDetailsAsync masks keys in an event's JSON
 * details but keeps the row, and both updates add one to revision.
 */
using Dapper;
using System.Data;
using Microsoft.Extensions.Logging;

namespace ObleNor.Modules.ModelOperations.Compliance;

public class AuditSql
{
    private readonly ILogger<AuditSql> _logger;

    public AuditSql(ILogger<AuditSql> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Insert audit event (compliance logging for all critical ops).
    /// </summary>
    public async Task InsertAuditEventAsync(
        IDbConnection db,
        Guid id,
        string eventType,
        string entityType,
        Guid entityId,
        string actorEmail,
        string? actorRole,
        DateTime eventAt,
        string result,
        string? errorMessage,
        Dictionary<string, object>? details,
        string[]? evidenceLinks,
        string? ipAddress,
        string? userAgent,
        Guid correlationId,
        CancellationToken ct)
    {
        // Details is sent as JSON text and cast to jsonb, and the IP text is cast to inet, so a
        // string that is not a valid address makes the insert fail in the database. published_at
        // comes from the database clock and revision starts at 1.
        const string sql = """
    INSERT INTO compliance.audit_events
    (id, event_type, entity_type, entity_id, actor_email, actor_role, event_at, result,
     error_message, details, evidence_links, ip_address, user_agent, published_at,
     correlation_id, revision)
    VALUES (@Id, @EventType, @EntityType, @EntityId, @ActorEmail, @ActorRole, @EventAt,
            @Result, @ErrorMessage, @Details::jsonb, @EvidenceLinks, @IpAddress::inet, @UserAgent,
            NOW(), @CorrelationId, 1)
    """;

        // A null details dictionary is sent as SQL NULL, so the column stays NULL rather than
        // holding an empty object.
        await db.ExecuteAsync(sql, new
        {
            Id = id,
            EventType = eventType,
            EntityType = entityType,
            EntityId = entityId,
            ActorEmail = actorEmail,
            ActorRole = actorRole,
            EventAt = eventAt,
            Result = result,
            ErrorMessage = errorMessage,
            Details = details is null ? null : System.Text.Json.JsonSerializer.Serialize(details),
            EvidenceLinks = evidenceLinks,
            IpAddress = ipAddress,
            UserAgent = userAgent,
            CorrelationId = correlationId
        });

        // The log line is written only after ExecuteAsync returns, so a failed insert logs nothing
        // here and its exception reaches the caller.
        _logger.LogInformation("Audit event logged: {EventType} for {EntityType} {EntityId} by {ActorEmail}",
            eventType, entityType, entityId, actorEmail);
    }

    /// <summary>
    /// Query audit events with filters (for investigation/evidence export).
    /// </summary>
    public async Task<(List<AuditEvent> Events, int TotalCount)> QueryAuditEventsAsync(
        IDbConnection db,
        Guid? entityId = null,
        string? eventType = null,
        DateTime? dateFrom = null,
        DateTime? dateTo = null,
        string? actorEmail = null,
        int skip = 0,
        int take = 50,
        CancellationToken ct = default)
    {
        // Starting with 1=1 keeps the joined WHERE clause valid when no filter is given. Only
        // fixed condition text goes into the SQL string, while every filter value travels as a
        // parameter.
        var conditions = new List<string> { "1=1" };
        var parameters = new DynamicParameters();

        if (entityId.HasValue)
        {
            conditions.Add("entity_id = @EntityId");
            parameters.Add("@EntityId", entityId.Value);
        }
        if (!string.IsNullOrEmpty(eventType))
        {
            conditions.Add("event_type = @EventType");
            parameters.Add("@EventType", eventType);
        }
        if (dateFrom.HasValue)
        {
            conditions.Add("event_at >= @DateFrom");
            parameters.Add("@DateFrom", dateFrom.Value);
        }
        if (dateTo.HasValue)
        {
            conditions.Add("event_at <= @DateTo");
            parameters.Add("@DateTo", dateTo.Value);
        }
        if (!string.IsNullOrEmpty(actorEmail))
        {
            // Wildcards on both sides make this a case-insensitive substring match: actorEmail
            // "ann" becomes "%ann%" and matches any email containing ANN in any case.
            conditions.Add("actor_email ILIKE @ActorEmail");
            parameters.Add("@ActorEmail", $"%{actorEmail}%");
        }

        var whereClause = string.Join(" AND ", conditions);
        var countSql = $"""
    SELECT COUNT(*)
    FROM compliance.audit_events
    WHERE {whereClause}
    """;

        // The total is counted over the same filters without paging, as a separate statement, so
        // rows inserted between the two queries can make it differ from the page.
        var count = await db.QuerySingleAsync<int>(countSql, parameters);

        var selectSql = $"""
    SELECT id, event_type, entity_type, entity_id, actor_email, actor_role, event_at,
           result, error_message, details, evidence_links, ip_address::text as ip_address, user_agent,
           published_at, correlation_id, revision
    FROM compliance.audit_events
    WHERE {whereClause}
    ORDER BY event_at DESC
    OFFSET @Skip ROWS
    FETCH NEXT @Take ROWS ONLY
    """;

        // Paging parameters are added after the count query, which has no @Skip or @Take. With
        // skip 50 and take 50, the page holds the 51st to 100th newest matches.
        parameters.Add("@Skip", skip);
        parameters.Add("@Take", take);

        var rawEvents = await db.QueryAsync<AuditEventRaw>(selectSql, parameters);

        // The count is returned even when the requested page is empty.
        return (rawEvents.Select(ToAuditEvent).ToList(), count);
    }

    /// <summary>
    /// Get single audit event by ID.
    /// </summary>
    public async Task<AuditEvent?> GetAuditEventByIdAsync(IDbConnection db, Guid eventId, CancellationToken ct = default)
    {
        const string sql = """
    SELECT id, event_type, entity_type, entity_id, actor_email, actor_role, event_at,
           result, error_message, details, evidence_links, ip_address::text as ip_address, user_agent,
           published_at, correlation_id, revision
    FROM compliance.audit_events
    WHERE id = @EventId
    """;

        var rawEvent = await db.QuerySingleOrDefaultAsync<AuditEventRaw>(sql, new { EventId = eventId });
        // When no row has that id, the default null is passed on. Dapper throws if more than one
        // row matches.
        return rawEvent is null ? null : ToAuditEvent(rawEvent);
    }

    /// <summary>
    /// Copies fields one to one except Details, which is parsed from the stored JSON text. Values
    /// inside that dictionary come back as JsonElement, not as the .NET types originally written.
    /// </summary>
    private static AuditEvent ToAuditEvent(AuditEventRaw raw)
    {
        return new AuditEvent
        {
            Id = raw.Id,
            EventType = raw.EventType,
            EntityType = raw.EntityType,
            EntityId = raw.EntityId,
            ActorEmail = raw.ActorEmail,
            ActorRole = raw.ActorRole,
            EventAt = raw.EventAt,
            Result = raw.Result,
            ErrorMessage = raw.ErrorMessage,
            Details = raw.Details is null ? null : System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, object>>(raw.Details),
            EvidenceLinks = raw.EvidenceLinks,
            IpAddress = raw.IpAddress,
            UserAgent = raw.UserAgent,
            PublishedAt = raw.PublishedAt,
            CorrelationId = raw.CorrelationId,
            Revision = raw.Revision
        };
    }

    /// <summary>
    /// Row shape for reads: Details stays raw JSON text and IpAddress is text, because the queries
    /// cast inet to text.
    /// </summary>
    private sealed class AuditEventRaw
    {
        public Guid Id { get; set; }
        public required string EventType { get; set; }
        public required string EntityType { get; set; }
        public Guid EntityId { get; set; }
        public required string ActorEmail { get; set; }
        public string? ActorRole { get; set; }
        public DateTime EventAt { get; set; }
        public required string Result { get; set; }
        public string? ErrorMessage { get; set; }
        public string? Details { get; set; }
        public string[]? EvidenceLinks { get; set; }
        public string? IpAddress { get; set; }
        public string? UserAgent { get; set; }
        public DateTime PublishedAt { get; set; }
        public Guid CorrelationId { get; set; }
        public int Revision { get; set; }
    }

    /// <summary>
    /// Insert GDPR retention record for customer data purge.
    /// </summary>
    public async Task InsertGdprRetentionAsync(
        IDbConnection db,
        Guid id,
        Guid eventId,
        Guid? customerId,
        string[] dataCategories,
        DateTime retentionEndsAt,
        CancellationToken ct = default)
    {
        // New rows always start PENDING with revision 1.
        const string sql = """
    INSERT INTO compliance.gdpr_retention
    (id, event_id, customer_id, data_categories, retention_ends_at, purge_status, published_at, revision)
    VALUES (@Id, @EventId, @CustomerId, @DataCategories, @RetentionEndsAt, 'PENDING', NOW(), 1)
    """;

        await db.ExecuteAsync(sql, new
        {
            Id = id,
            EventId = eventId,
            CustomerId = customerId,
            DataCategories = dataCategories,
            RetentionEndsAt = retentionEndsAt
        });
    }

    /// <summary>
    /// Mark GDPR retention as purged.
    /// </summary>
    public async Task MarkGdprPurgedAsync(IDbConnection db, Guid customerId, CancellationToken ct = default)
    {
        // Only this customer's PENDING rows change, so repeating the call updates and logs zero
        // rows. Rows with a null customer_id never match, and pending rows whose deadline is still
        // ahead are marked as well.
        const string sql = """
    UPDATE compliance.gdpr_retention
    SET purge_status = @PurgeStatus, purged_at = NOW(), revision = revision + 1
    WHERE customer_id = @CustomerId AND purge_status = 'PENDING'
    """;

        var affectedRows = await db.ExecuteAsync(sql, new { CustomerId = customerId, PurgeStatus = "PURGED" });

        _logger.LogInformation("GDPR purge marked for {CustomerId}: {AffectedRecords} records", customerId, affectedRows);
    }

    /// <summary>
    /// Query pending GDPR retentions whose retention period has ended (up to 1000, ordered by retention deadline).
    /// </summary>
    public async Task<List<GdprRetention>> GetPendingGdprRetentionsAsync(IDbConnection db, CancellationToken ct = default)
    {
        // Returns at most 1000 rows, earliest deadline first. Further rows appear in later calls
        // once earlier ones leave PENDING.
        const string sql = """
    SELECT id, event_id, customer_id, data_categories, retention_ends_at,
           purge_status, purged_at, exception_reason, published_at, revision
    FROM compliance.gdpr_retention
    WHERE purge_status = 'PENDING' AND retention_ends_at <= NOW()
    ORDER BY retention_ends_at ASC
    LIMIT 1000
    """;

        var rawRetentions = await db.QueryAsync<GdprRetention>(sql);
        return rawRetentions.ToList();
    }

    /// <summary>
    /// Redact customer data from audit events (mask but preserve record).
    /// </summary>
    public async Task RedactAuditEventDetailsAsync(IDbConnection db, Guid eventId, CancellationToken ct = default)
    {
        // The inner jsonb_set writes actor_email and the outer writes customer_id, each adding the
        // key if it is absent. COALESCE turns NULL details into an empty object first, so such an
        // event ends up with both keys. The actor_email column is not changed, and an unknown id
        // updates nothing without error.
        const string sql = """
    UPDATE compliance.audit_events
    SET details = jsonb_set(
        jsonb_set(
            COALESCE(details, '{}'::jsonb),
            '{actor_email}',
            '"<redacted>"'::jsonb
        ),
        '{customer_id}',
        '"<purged>"'::jsonb
    ),
    revision = revision + 1
    WHERE id = @EventId
    """;

        await db.ExecuteAsync(sql, new { EventId = eventId });
    }
}
