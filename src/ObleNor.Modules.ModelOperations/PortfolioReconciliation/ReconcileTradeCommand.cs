namespace ObleNor.Modules.ModelOperations.PortfolioReconciliation;

/// <summary>
/// Command to reconcile a completed trade with the portfolio.
/// </summary>
public class ReconcileTradeCommand
{
    /// <summary>Trade record ID.</summary>
    public Guid TradeId { get; set; }

    /// <summary>Security ID.</summary>
    public Guid SecurityId { get; set; }

    /// <summary>Executed quantity from trade execution.</summary>
    public int ExecutedQuantity { get; set; }

    /// <summary>Executed price from trade execution.</summary>
    public decimal ExecutedPrice { get; set; }

    /// <summary>Approved quantity from decision engine.</summary>
    public int ApprovedQuantity { get; set; }

    /// <summary>Approved price from decision engine.</summary>
    public decimal ApprovedPrice { get; set; }

    /// <summary>Trade date.</summary>
    public DateTime TradeDate { get; set; }

    /// <summary>Expected settlement date (T+1 or T+2).</summary>
    public DateTime ExpectedSettlementDate { get; set; }

    /// <summary>Actual settlement date (null if not yet confirmed).</summary>
    public DateTime? ActualSettlementDate { get; set; }

    /// <summary>Correlation ID for distributed tracing.</summary>
    public Guid CorrelationId { get; set; }

    /// <summary>Idempotency key for deduplication.</summary>
    public string? IdempotencyKey { get; set; }
}
