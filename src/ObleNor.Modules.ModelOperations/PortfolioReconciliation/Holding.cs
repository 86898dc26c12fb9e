namespace ObleNor.Modules.ModelOperations.PortfolioReconciliation;

/// <summary>
/// Portfolio holding entity.
/// Represents current position in a security with cost basis.
/// </summary>
public class Holding
{
    /// <summary>Unique identifier.</summary>
    public Guid Id { get; set; }

    /// <summary>Associated security ID.</summary>
    public Guid SecurityId { get; set; }

    /// <summary>Current quantity held.</summary>
    public int Quantity { get; set; }

    /// <summary>Weighted average cost per unit.</summary>
    public decimal WeightedAvgCost { get; set; }

    /// <summary>Total cost basis (quantity * weighted average cost).</summary>
    public decimal TotalCostBasis { get; set; }

    /// <summary>Market value of holding (current quantity * quote price).</summary>
    public decimal? MarketValue { get; set; }

    /// <summary>Unrealized gain/loss (market value - cost basis).</summary>
    public decimal? UnrealizedGainLoss { get; set; }

    /// <summary>Last update timestamp.</summary>
    public DateTime UpdatedAt { get; set; }

    /// <summary>Last publish timestamp.</summary>
    public DateTime PublishedAt { get; set; }

    /// <summary>Correlation ID for distributed tracing.</summary>
    public Guid CorrelationId { get; set; }

    /// <summary>Optimistic concurrency control revision.</summary>
    public int Revision { get; set; } = 1;
}
