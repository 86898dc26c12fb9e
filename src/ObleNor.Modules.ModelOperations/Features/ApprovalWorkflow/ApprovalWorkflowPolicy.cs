using ObleNor.Modules.ModelOperations.Domain.ApprovalWorkflow;

namespace ObleNor.Modules.ModelOperations.Features.ApprovalWorkflow;

/// <summary>
/// Business rules for ModelOps approval workflow.
/// </summary>
public static class ApprovalWorkflowPolicy
{
    /// <summary>
    /// Maker can create proposal in Draft status.
    /// </summary>
    public static bool CanCreateProposal(string userEmail, string userRole)
    {
        // Only the role decides, and the role match ignores case, so "maker" passes. userRole must
        // not be null.
        return userRole.Equals("Maker", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Maker can move from Draft to Proposed.
    /// </summary>
    public static bool CanProposeForReview(ApprovalProposal proposal, string userEmail)
    {
        // The email match uses ordinal, case-sensitive equality, unlike the role checks.
        return proposal.CreatedBy == userEmail && proposal.Status == ApprovalStatus.Draft;
    }

    /// <summary>
    /// Checker can approve (must be different from Maker).
    /// Enforces Separation of Duties (SoD) constraint.
    /// </summary>
    public static bool CanApprove(
        ApprovalProposal proposal,
        string userEmail,
        string userRole)
    {
        // Checks run role, then status, then separation of duties; the first failure returns
        // false.
        if (!userRole.Equals("Checker", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        if (proposal.Status != ApprovalStatus.Proposed)
        {
            return false;
        }

        // SoD: Checker email must be different from Maker email
        if (proposal.CreatedBy == userEmail)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// SRE can activate approved proposals.
    /// </summary>
    public static bool CanActivate(
        ApprovalProposal proposal,
        string userEmail,
        string userRole)
    {
        // Approved is the only status this accepts; the role match ignores case.
        return userRole.Equals("SRE", StringComparison.OrdinalIgnoreCase) &&
               proposal.Status == ApprovalStatus.Approved;
    }

    /// <summary>
    /// Create event for audit trail on state change.
    /// </summary>
    public static ApprovalEvent CreateStateChangeEvent(
        Guid proposalId,
        ApprovalStatus newStatus,
        string userEmail,
        Guid correlationId,
        DateTime now,
        Dictionary<string, object?>? details = null)
    {
        // A restart from Rejected back to Draft is also logged as "CREATED". Unmapped values yield
        // "UNKNOWN" instead of throwing.
        var eventType = newStatus switch
        {
            ApprovalStatus.Draft => "CREATED",
            ApprovalStatus.Proposed => "PROPOSED",
            ApprovalStatus.Approved => "APPROVED",
            ApprovalStatus.Active => "ACTIVATED",
            ApprovalStatus.Rejected => "REJECTED",
            _ => "UNKNOWN",
        };

        // EventAt and PublishedAt share the same timestamp.
        return new ApprovalEvent
        {
            Id = Guid.NewGuid(),
            ApprovalProposalId = proposalId,
            EventType = eventType,
            ActorEmail = userEmail,
            EventAt = now,
            Details = details,
            PublishedAt = now,
            CorrelationId = correlationId,
        };
    }

    /// <summary>
    /// Validate that state transition is allowed.
    /// </summary>
    public static void ValidateProposalState(ApprovalStatus from, ApprovalStatus to)
    {
        // A status that is not a key fails TryGetValue and is rejected. Active may only move to
        // itself, and Rejected only back to Draft.
        var allowedTransitions = new Dictionary<ApprovalStatus, List<ApprovalStatus>>
        {
            { ApprovalStatus.Draft, new List<ApprovalStatus> { ApprovalStatus.Proposed, ApprovalStatus.Rejected } },
            { ApprovalStatus.Proposed, new List<ApprovalStatus> { ApprovalStatus.Approved, ApprovalStatus.Rejected } },
            { ApprovalStatus.Approved, new List<ApprovalStatus> { ApprovalStatus.Active, ApprovalStatus.Rejected } },
            { ApprovalStatus.Active, new List<ApprovalStatus> { ApprovalStatus.Active } }, // Can update Active record
            { ApprovalStatus.Rejected, new List<ApprovalStatus> { ApprovalStatus.Draft } }, // Can restart
        };

        // Example: Draft → Approved is not listed, so it throws "Invalid state transition: Draft →
        // Approved".
        if (!allowedTransitions.TryGetValue(from, out var allowed) || !allowed.Contains(to))
        {
            throw new InvalidOperationException(
                $"Invalid state transition: {from} → {to}");
        }
    }
}
