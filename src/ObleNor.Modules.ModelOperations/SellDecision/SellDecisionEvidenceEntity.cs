namespace ObleNor.Modules.ModelOperations.SellDecision;

/// <summary>
/// Entity: Evidence record for sell decision
/// </summary>
public class SellDecisionEvidenceEntity
{
    /// <summary>Evidence ID</summary>
    public Guid Id { get; set; }

    /// <summary>FK to sell_decisions</summary>
    public Guid DecisionId { get; set; }

    /// <summary>Evidence type (PBO_REPORT / DSR_METRIC)</summary>
    public required string EvidenceType { get; set; }

    /// <summary>S3 URL to evidence document</summary>
    public required string EvidenceUrl { get; set; }

    /// <summary>Timestamp when evidence was validated</summary>
    public DateTime? ValidatedAt { get; set; }

    /// <summary>User who validated evidence</summary>
    public required string ValidatorEmail { get; set; }

    /// <summary>Validation comments</summary>
    public required string Comments { get; set; }

    /// <summary>When this record was created</summary>
    public DateTime PublishedAt { get; set; }

    /// <summary>Correlation ID for traceability</summary>
    public Guid CorrelationId { get; set; }
}
