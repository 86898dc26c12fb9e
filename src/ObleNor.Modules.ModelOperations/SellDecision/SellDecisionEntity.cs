namespace ObleNor.Modules.ModelOperations.SellDecision;

/// <summary>
/// Represents a sell decision with lifecycle tracking.
/// Created in modelops.sell_decisions table.
/// </summary>
public class SellDecisionEntity
{
    // Causal retention: revision + correlation_id on every aggregate.
    public Guid Id { get; set; }
    public Guid ModelId { get; set; }
    /// <summary>
    /// Stored as text; the enum name written by the execute endpoint must match one of these
    /// values.
    /// </summary>
    public required string Status { get; set; } // PROPOSED, APPROVED, REJECTED, EXECUTED
    public decimal? PboScore { get; set; }
    public decimal? DsrMetric { get; set; }
    public required string OosPerformance { get; set; } // JSONB serialized
    /// <summary>
    /// Expected range is 1 to 100; nothing here enforces it.
    /// </summary>
    public int? SellPriority { get; set; } // 1-100
    public int? TargetQuantity { get; set; }
    public decimal? TargetPrice { get; set; }
    public Guid? ApprovalId { get; set; }
    public Guid? ExecutionId { get; set; }
    public DateTime CreatedAt { get; set; }
    public required string CreatedBy { get; set; }
    public required string CreatedJustification { get; set; }
    public DateTime PublishedAt { get; set; }
    public Guid CorrelationId { get; set; }
    /// <summary>
    /// Revision and correlation id are kept on every aggregate for causal tracking.
    /// </summary>
    public int Revision { get; set; }
}
