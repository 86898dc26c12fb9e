namespace ObleNor.Modules.ModelOperations.PortfolioReconciliation;

/// <summary>
/// Reconciliation log entity.
/// Audit trail of trade reconciliation with mismatch detection.
/// </summary>
public class ReconciliationLog
{
    /// <summary>Unique identifier.</summary>
    public Guid Id { get; set; }

    /// <summary>Trade ID reference.</summary>
    public Guid TradeId { get; set; }

    /// <summary>Holding ID reference.</summary>
    public Guid HoldingId { get; set; }

    /// <summary>Quantity before reconciliation.</summary>
    public int QuantityBefore { get; set; }

    /// <summary>Quantity after reconciliation.</summary>
    public int QuantityAfter { get; set; }

    /// <summary>Cost basis delta.</summary>
    public decimal CostBasisDelta { get; set; }

    /// <summary>Unrealized gain/loss delta.</summary>
    public decimal UnrealizedGainLossDelta { get; set; }

    /// <summary>Whether mismatch was detected.</summary>
    public bool MismatchDetected { get; set; }

    /// <summary>Mismatch reason/details.</summary>
    public string? MismatchReason { get; set; }

    /// <summary>Reconciliation timestamp.</summary>
    public DateTime ReconciledAt { get; set; }

    /// <summary>Publish timestamp.</summary>
    public DateTime PublishedAt { get; set; }

    /// <summary>Correlation ID for distributed tracing.</summary>
    public Guid CorrelationId { get; set; }
}
