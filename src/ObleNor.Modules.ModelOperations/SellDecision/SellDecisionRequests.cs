namespace ObleNor.Modules.ModelOperations.SellDecision;

/// <summary>
/// Request to generate a new sell decision for Shadow run.
/// </summary>
public class CreateSellDecisionRequest
{
    public Guid ModelId { get; set; }
    public DateTime WindowStart { get; set; }
    public DateTime WindowEnd { get; set; }
    /// <summary>
    /// Defaults apply when the client omits these thresholds.
    /// </summary>
    public decimal ThresholdPbo { get; set; } = 0.65m;
    public decimal ThresholdDsr { get; set; } = 0.015m;
    /// <summary>
    /// Required, so a request without a justification cannot be bound.
    /// </summary>
    public required string Justification { get; set; }
}

/// <summary>
/// Response to sell decision creation request.
/// </summary>
public class CreateSellDecisionResponse
{
    public Guid DecisionId { get; set; }
    public Guid ModelId { get; set; }
    public required string Status { get; set; }
    public Guid CorrelationId { get; set; }
    public DateTime CreatedAt { get; set; }
}

/// <summary>
/// Decision DTO for listing and retrieval.
/// </summary>
public class SellDecisionDto
{
    public Guid DecisionId { get; set; }
    public Guid ModelId { get; set; }
    public required string Status { get; set; }
    public decimal? PboScore { get; set; }
    public decimal? DsrMetric { get; set; }
    public int? SellPriority { get; set; }
    public int? TargetQuantity { get; set; }
    public decimal? TargetPrice { get; set; }
    public Guid? ApprovalId { get; set; }
    public Guid? ExecutionId { get; set; }
    public DateTime CreatedAt { get; set; }
    public Guid CorrelationId { get; set; }
}

/// <summary>
/// Response to listing sell decisions.
/// </summary>
public class ListSellDecisionsResponse
{
    public required List<SellDecisionDto> Decisions { get; set; }
    public int Total { get; set; }
    public int Limit { get; set; }
    public int Offset { get; set; }
}
