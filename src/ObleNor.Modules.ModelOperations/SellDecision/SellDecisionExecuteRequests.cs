namespace ObleNor.Modules.ModelOperations.SellDecision;

/// <summary>
/// Request to execute an approved sell decision (live trading).
/// </summary>
public class ExecuteSellDecisionRequest
{
    public Guid ApprovalId { get; set; }
    public decimal ExecutionPrice { get; set; }
    /// <summary>
    /// A whole number of units; no range is checked here.
    /// </summary>
    public int Quantity { get; set; }
    public required string Justification { get; set; }
}

/// <summary>
/// Response to execution request.
/// </summary>
public class ExecuteSellDecisionResponse
{
    public Guid DecisionId { get; set; }
    public Guid ExecutionId { get; set; }
    public required string Status { get; set; }
    /// <summary>
    /// Required; carries the order id returned for the submission.
    /// </summary>
    public required string KisOrderId { get; set; }
    public DateTime SubmittedAt { get; set; }
    public Guid CorrelationId { get; set; }
}
