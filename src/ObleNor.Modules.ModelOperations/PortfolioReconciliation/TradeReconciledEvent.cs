namespace ObleNor.Modules.ModelOperations.PortfolioReconciliation;

/// <summary>
/// Event published after successful portfolio reconciliation.
/// Contains reconciliation results and portfolio state.
/// </summary>
public class TradeReconciledEvent
{
    /// <summary>Unique event ID.</summary>
    public Guid EventId { get; set; }

    /// <summary>Trade ID that was reconciled.</summary>
    public Guid TradeId { get; set; }

    /// <summary>Holding ID created or updated.</summary>
    public Guid HoldingId { get; set; }

    /// <summary>Security ID.</summary>
    public Guid SecurityId { get; set; }

    /// <summary>Updated quantity after reconciliation.</summary>
    public int QuantityAfter { get; set; }

    /// <summary>Updated cost basis after reconciliation.</summary>
    public decimal CostBasisAfter { get; set; }

    /// <summary>Whether mismatch was detected.</summary>
    public bool MismatchDetected { get; set; }

    /// <summary>Mismatch summary (if any).</summary>
    public string? MismatchSummary { get; set; }

    /// <summary>Reconciliation timestamp (UTC).</summary>
    public DateTime ReconciliationTimestamp { get; set; }

    /// <summary>Correlation ID for distributed tracing.</summary>
    public Guid CorrelationId { get; set; }

    /// <summary>Idempotency key for event deduplication.</summary>
    public string IdempotencyKey { get; set; } = string.Empty;
}

/// <summary>
/// Event published when reconciliation detects one or more mismatches.
/// </summary>
public class ReconciliationMismatchAlertEvent
{
    /// <summary>Unique event ID.</summary>
    public Guid EventId { get; set; }

    /// <summary>Trade ID with mismatch.</summary>
    public Guid TradeId { get; set; }

    /// <summary>Holding ID affected.</summary>
    public Guid HoldingId { get; set; }

    /// <summary>Number of mismatches detected.</summary>
    public int MismatchCount { get; set; }

    /// <summary>Number of high severity mismatches.</summary>
    public int HighSeverityCount { get; set; }

    /// <summary>Mismatch details summary.</summary>
    public string MismatchDetails { get; set; } = string.Empty;

    /// <summary>Alert timestamp (UTC).</summary>
    public DateTime AlertedAt { get; set; }

    /// <summary>Correlation ID for distributed tracing.</summary>
    public Guid CorrelationId { get; set; }
}
