/*
 * Creates a Draft approval proposal for a model, records a CREATED audit event for it and returns
 * the new proposal's id. Only the role is checked: CanCreateProposal accepts "Maker" in any letter
 * case and ignores the email.
 */
using ObleNor.BuildingBlocks.Time;
using ObleNor.Modules.ModelOperations.Domain.ApprovalWorkflow;

namespace ObleNor.Modules.ModelOperations.Features.ApprovalWorkflow;

/// <summary>
/// Handler for creating approval proposals (Maker role).
/// </summary>
public class CreateApprovalProposalHandler
{
    private readonly ApprovalWorkflowSql _sql;
    private readonly IClock _clock;

    public CreateApprovalProposalHandler(
        ApprovalWorkflowSql sql,
        IClock clock)
    {
        _sql = sql;
        _clock = clock;
    }

    /// <summary>
    /// Create a new approval proposal.
    /// </summary>
    public async Task<Guid> Handle(
        string userEmail,
        string userRole,
        Guid modelId,
        DateOnly effectiveAt,
        string justification,
        Guid correlationId,
        CancellationToken ct = default)
    {
        // Validate policy
        if (!ApprovalWorkflowPolicy.CanCreateProposal(userEmail, userRole))
        {
            throw new UnauthorizedAccessException("Only Maker role can create proposals");
        }

        // This one timestamp is reused for CreatedAt, PublishedAt and the event's EventAt and
        // PublishedAt.
        var now = _clock.UtcNow.UtcDateTime;

        // New proposals start at Draft with Revision 1. The caller becomes CreatedBy, which later
        // stops that same email from approving the proposal.
        var proposal = new ApprovalProposal
        {
            Id = Guid.NewGuid(),
            ModelId = modelId,
            Status = ApprovalStatus.Draft,
            CreatedBy = userEmail,
            CreatedAt = now,
            Justification = justification,
            EffectiveAt = effectiveAt,
            PublishedAt = now,
            Revision = 1,
            CorrelationId = correlationId,
        };

        // The audit event and the return value both use the id this insert returns.
        var proposalId = await _sql.InsertProposalAsync(proposal, ct);

        // Create event for audit trail
        var evt = ApprovalWorkflowPolicy.CreateStateChangeEvent(
            proposalId,
            ApprovalStatus.Draft,
            userEmail,
            correlationId,
            now);

        await _sql.InsertEventAsync(evt, ct);

        return proposalId;
    }
}
