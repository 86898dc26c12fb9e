/*
 * Approves a proposal as Checker. It loads the proposal and checks role, status and separation of
 * duties through ApprovalWorkflowPolicy. It then writes, in order, the new status, one evidence
 * row per supplied item and an APPROVED audit event. Any failed check throws before anything is
 * written.
 */
using ObleNor.BuildingBlocks.Time;
using ObleNor.Modules.ModelOperations.Domain.ApprovalWorkflow;

namespace ObleNor.Modules.ModelOperations.Features.ApprovalWorkflow;

/// <summary>
/// Handler for approving proposals (Checker role).
/// </summary>
public class ApproveApprovalHandler
{
    private readonly ApprovalWorkflowSql _sql;
    private readonly IClock _clock;

    public ApproveApprovalHandler(
        ApprovalWorkflowSql sql,
        IClock clock)
    {
        _sql = sql;
        _clock = clock;
    }

    /// <summary>
    /// Approve a proposal as Checker, with Separation of Duties validation.
    /// </summary>
    public async Task Handle(
        Guid proposalId,
        string userEmail,
        string userRole,
        string? approvalNotes,
        List<(string Type, string Url, string? Comment)> evidence,
        Guid correlationId,
        CancellationToken ct = default)
    {
        // Load proposal
        var proposal = await _sql.GetProposalAsync(proposalId, ct);
        if (proposal == null)
        {
            throw new KeyNotFoundException($"Proposal {proposalId} not found");
        }

        // Validate policy: Checker role + SoD
        if (!ApprovalWorkflowPolicy.CanApprove(proposal, userEmail, userRole))
        {
            // CanApprove returns false for a role other than Checker, a status other than
            // Proposed, or a caller whose email equals CreatedBy. All three cases reach this one
            // exception.
            throw new UnauthorizedAccessException(
                "Only Checker role (different from Maker) can approve proposals");
        }

        // Validate state transition
        ApprovalWorkflowPolicy.ValidateProposalState(proposal.Status, ApprovalStatus.Approved);

        // Update proposal status
        await _sql.UpdateProposalStatusAsync(
            proposalId,
            ApprovalStatus.Approved,
            userEmail,
            approvalNotes,
            ct);

        // Create evidence records
        var now = _clock.UtcNow.UtcDateTime;
        // Each evidence tuple becomes one row with the same timestamp and correlation id as the
        // event. An empty list writes no evidence.
        foreach (var (evidenceType, evidenceUrl, reviewerComment) in evidence)
        {
            var dbEvidence = new ApprovalEvidence
            {
                Id = Guid.NewGuid(),
                ApprovalProposalId = proposalId,
                EvidenceType = evidenceType,
                EvidenceUrl = evidenceUrl,
                ReviewerComment = reviewerComment,
                PublishedAt = now,
                CorrelationId = correlationId,
            };

            await _sql.InsertEvidenceAsync(dbEvidence, ct);
        }

        // Create event
        var evt = ApprovalWorkflowPolicy.CreateStateChangeEvent(
            proposalId,
            ApprovalStatus.Approved,
            userEmail,
            correlationId,
            now,
            new Dictionary<string, object?> { { "notes", approvalNotes } });

        // This write comes last, so the APPROVED event follows the status and evidence writes. Its
        // "notes" detail may be null when no approval notes were given.
        await _sql.InsertEventAsync(evt, ct);
    }
}
