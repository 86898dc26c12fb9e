namespace ObleNor.Modules.ModelOperations.Domain.ApprovalWorkflow;

/// <summary>
/// Approval proposal with full workflow metadata.
/// </summary>
public class ApprovalProposal
{
    public Guid Id { get; set; }
    public Guid ModelId { get; set; }
    public ApprovalStatus Status { get; set; }
    public required string CreatedBy { get; set; }
    public DateTime CreatedAt { get; set; }
    public required string Justification { get; set; }
    /// <summary>
    /// Date only; persisted through a "yyyy-MM-dd" string and a date cast.
    /// </summary>
    public DateOnly EffectiveAt { get; set; }

    // Proposal metadata
    public DateTime? ProposedAt { get; set; }

    // Approval metadata
    public string? ApprovedBy { get; set; }
    public DateTime? ApprovedAt { get; set; }
    public string? ApprovalNotes { get; set; }

    // Activation metadata
    public string? ActivatedBy { get; set; }
    public DateTime? ActivatedAt { get; set; }

    // Sync versioning
    public DateTime PublishedAt { get; set; }
    /// <summary>
    /// Raised by one on every status update or activation done through ApprovalWorkflowSql.
    /// </summary>
    public int Revision { get; set; }
    public Guid CorrelationId { get; set; }

    // Evidence and events
    public List<ApprovalEvidence> Evidence { get; set; } = [];
    /// <summary>
    /// These lists are not filled by GetProposalAsync or ListProposalsAsync; evidence must be
    /// loaded separately.
    /// </summary>
    public List<ApprovalEvent> Events { get; set; } = [];
}

/// <summary>
/// Evidence item supporting an approval proposal (test reports, sign-offs, etc.).
/// </summary>
public class ApprovalEvidence
{
    public Guid Id { get; set; }
    public Guid ApprovalProposalId { get; set; }
    public required string EvidenceType { get; set; } // TEST_REPORT, SIGN_OFF, PERFORMANCE_REPORT, etc.
    public required string EvidenceUrl { get; set; }
    public string? ReviewerComment { get; set; }

    // Sync versioning
    public DateTime PublishedAt { get; set; }
    public Guid CorrelationId { get; set; }
}

/// <summary>
/// Immutable event log for approval workflow transitions.
/// </summary>
public class ApprovalEvent
{
    public Guid Id { get; set; }
    public Guid ApprovalProposalId { get; set; }
    public required string EventType { get; set; } // PROPOSED, APPROVED, ACTIVATED, REJECTED, EVIDENCE_ADDED
    public required string ActorEmail { get; set; }
    public DateTime EventAt { get; set; }
    /// <summary>
    /// Null is stored as "{}" by InsertEventAsync.
    /// </summary>
    public Dictionary<string, object>? Details { get; set; }

    // Sync versioning
    public DateTime PublishedAt { get; set; }
    public Guid CorrelationId { get; set; }
}
