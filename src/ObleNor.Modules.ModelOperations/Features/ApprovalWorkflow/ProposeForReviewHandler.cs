using ObleNor.BuildingBlocks.Time;
using ObleNor.Modules.ModelOperations.Domain.ApprovalWorkflow;

namespace ObleNor.Modules.ModelOperations.Features.ApprovalWorkflow;

/// <summary>
/// Handler for moving proposal from Draft to Proposed (Maker submits for review).
/// </summary>
public class ProposeForReviewHandler
{
    private readonly ApprovalWorkflowSql _sql;
    private readonly IClock _clock;

    public ProposeForReviewHandler(
        ApprovalWorkflowSql sql,
        IClock clock)
    {
        _sql = sql;
        _clock = clock;
    }

    /// <summary>
    /// Submit the proposal for review (move from Draft to Proposed).
    /// </summary>
    public async Task Handle(
        Guid proposalId,
        string userEmail,
        Guid correlationId,
        CancellationToken ct = default)
    {
        // Load proposal
        var proposal = await _sql.GetProposalAsync(proposalId, ct);
        if (proposal == null)
        {
            throw new KeyNotFoundException($"Proposal {proposalId} not found");
        }

        // Validate policy
        if (!ApprovalWorkflowPolicy.CanProposeForReview(proposal, userEmail))
        {
            throw new UnauthorizedAccessException("Only the proposal's Maker can move it from Draft to Proposed");
        }

        // Validate state transition
        ApprovalWorkflowPolicy.ValidateProposalState(proposal.Status, ApprovalStatus.Proposed);

        // Update proposal status
        await _sql.UpdateProposalStatusAsync(
            proposalId,
            ApprovalStatus.Proposed,
            null,
            null,
            ct);

        // Create event
        var now = _clock.UtcNow.UtcDateTime;
        await _sql.MarkProposedAsync(proposalId, now, ct);
        var evt = ApprovalWorkflowPolicy.CreateStateChangeEvent(
            proposalId,
            ApprovalStatus.Proposed,
            userEmail,
            correlationId,
            now);

        await _sql.InsertEventAsync(evt, ct);
    }
}
