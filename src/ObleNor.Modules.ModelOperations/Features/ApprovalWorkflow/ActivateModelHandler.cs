using ObleNor.BuildingBlocks.Time;
using ObleNor.Modules.ModelOperations.Domain.ApprovalWorkflow;

namespace ObleNor.Modules.ModelOperations.Features.ApprovalWorkflow;

/// <summary>
/// Handler for activating models (SRE role).
/// </summary>
public class ActivateModelHandler
{
    private readonly ApprovalWorkflowSql _sql;
    private readonly IClock _clock;

    public ActivateModelHandler(
        ApprovalWorkflowSql sql,
        IClock clock)
    {
        _sql = sql;
        _clock = clock;
    }

    /// <summary>
    /// Activate a model (SRE role only, proposal must be Approved).
    /// </summary>
    public async Task Handle(
        Guid proposalId,
        string userEmail,
        string userRole,
        Guid correlationId,
        CancellationToken ct = default)
    {
        // Load proposal
        var proposal = await _sql.GetProposalAsync(proposalId, ct);
        // A missing proposal is reported before any role check, so callers see not-found rather
        // than unauthorized.
        if (proposal == null)
        {
            throw new KeyNotFoundException($"Proposal {proposalId} not found");
        }

        // Validate policy: SRE role + Approved status
        if (!ApprovalWorkflowPolicy.CanActivate(proposal, userEmail, userRole))
        {
            // CanActivate also requires Approved status, so a proposal in any other status fails
            // here as unauthorized, not as an invalid transition.
            throw new UnauthorizedAccessException(
                "Only SRE role can activate approved proposals");
        }

        // Validate state transition
        ApprovalWorkflowPolicy.ValidateProposalState(proposal.Status, ApprovalStatus.Active);

        // Update proposal status
        await _sql.ActivateProposalAsync(proposalId, userEmail, ct);

        // Create event for activation
        var evt = ApprovalWorkflowPolicy.CreateStateChangeEvent(
            proposalId,
            ApprovalStatus.Active,
            userEmail,
            correlationId,
            _clock.UtcNow.UtcDateTime,
            new Dictionary<string, object?> { { "effectiveAt", proposal.EffectiveAt.ToString("O") } });

        // The event details hold effectiveAt in round-trip "O" format; for a DateOnly that gives
        // yyyy-MM-dd.
        await _sql.InsertEventAsync(evt, ct);
    }
}
