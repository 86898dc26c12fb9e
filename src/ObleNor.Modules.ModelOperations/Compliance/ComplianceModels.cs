namespace ObleNor.Modules.ModelOperations.Compliance;

/// <summary>
/// Audit event log entry for compliance/forensic purposes.
/// Immutable, tracks all high-privilege operations and state changes.
/// </summary>
public class AuditEvent
{
    public Guid Id { get; set; }
    public required string EventType { get; set; } // PROPOSED, APPROVED, ACTIVATED, VENDOR_ALIAS_ADDED, GDPR_PURGE_STARTED
    public required string EntityType { get; set; } // MODEL, PROPOSAL, VENDOR_ALIAS, VENDOR_SYNC_STATUS, CUSTOMER
    public Guid EntityId { get; set; }
    public required string ActorEmail { get; set; }
    public string? ActorRole { get; set; } // ADMIN, MANAGER, STAFF, SYSTEM
    public DateTime EventAt { get; set; }
    public required string Result { get; set; } // SUCCESS, FAILURE, PENDING
    public string? ErrorMessage { get; set; }
    public Dictionary<string, object>? Details { get; set; }
    public string[]? EvidenceLinks { get; set; } // Approval evidence URLs
    public string? IpAddress { get; set; }
    public string? UserAgent { get; set; }
    public DateTime PublishedAt { get; set; }
    public Guid CorrelationId { get; set; }
    /// <summary>
    /// Set to 1 on insert and raised by one on each redaction.
    /// </summary>
    public int Revision { get; set; }
}

/// <summary>
/// GDPR retention tracking: customer data designated for purge.
/// </summary>
public class GdprRetention
{
    public Guid Id { get; set; }
    public Guid EventId { get; set; } // Reference to AuditEvent
    public Guid? CustomerId { get; set; }
    public required string[] DataCategories { get; set; } // [PERSONAL_INFO, ORDER_HISTORY, PAYMENT_METHODS, MODEL_ACCESS]
    /// <summary>
    /// Rows become due for purge once this moment is at or before the database's NOW().
    /// </summary>
    public required DateTime RetentionEndsAt { get; set; }
    /// <summary>
    /// Inserted as PENDING; MarkGdprPurgedAsync moves only PENDING rows to PURGED.
    /// </summary>
    public required string PurgeStatus { get; set; } // PENDING, PURGED, FAILED, EXCEPTION
    public DateTime? PurgedAt { get; set; }
    public string? ExceptionReason { get; set; }
    public DateTime PublishedAt { get; set; }
    public int Revision { get; set; }
}
