/*
 * Answers a request for one approval proposal by its route id, replying 404 when no proposal
 * matches. Otherwise it reads the proposal, then its evidence rows, and merges both into one
 * detail response.
 */
using Dapper;
using FastEndpoints;
using ObleNor.BuildingBlocks;
using ObleNor.Modules.ModelOperations.Domain.ApprovalWorkflow;

namespace ObleNor.Modules.ModelOperations.Features.ApprovalWorkflow;

// ─── Data structures ──────────────────────────────────────────────────────────

public record EvidenceDto(string EvidenceType, string EvidenceUrl, string? Comment = null);

public record ApproveApprovalRequest(
    string? ApprovalNotes,
    List<EvidenceDto> Evidence
);

/// <summary>
/// Status is sent as text, and Evidence defaults to null, though the endpoint below always passes a
/// list.
/// </summary>
public record ApprovalDetailResponse(
    Guid Id,
    Guid ModelId,
    string Status,
    string CreatedBy,
    DateTimeOffset CreatedAt,
    string? Justification,
    DateTimeOffset? EffectiveAt,
    string? ApprovedBy,
    DateTimeOffset? ApprovedAt,
    string? ApprovalNotes,
    string? ActivatedBy,
    DateTimeOffset? ActivatedAt,
    List<EvidenceDto>? Evidence = null
);

// ─── Endpoints ────────────────────────────────────────────────────────────────

/// <summary>GET /approvals/{id} — Get approval details including evidence</summary>
public class GetApprovalByIdEndpoint : EndpointWithoutRequest<ApprovalDetailResponse>
{
    private readonly ApprovalWorkflowSql _sql;

    public GetApprovalByIdEndpoint(ApprovalWorkflowSql sql)
    {
        _sql = sql;
    }

    public override void Configure()
    {
        Get("/approvals/{id}");
    }

    public override async Task HandleAsync(CancellationToken ct)
    {
        var proposalId = Route<Guid>("id");
        var proposal = await _sql.GetProposalAsync(proposalId, ct);

        // Returning here keeps the evidence query from running for a proposal that does not exist.
        if (proposal is null)
        {
            await Send.NotFoundAsync(ct);
            return;
        }

        // The stored reviewer comment becomes the DTO's Comment; a proposal with no evidence
        // yields an empty list, not null.
        var evidence = (await _sql.GetEvidenceForProposalAsync(proposalId, ct))
            .Select(e => new EvidenceDto(e.EvidenceType, e.EvidenceUrl, e.ReviewerComment))
            .ToList();

        // EffectiveAt is a date only, so it is sent as midnight at offset zero; the 5th becomes
        // 00:00+00:00 on the 5th.
        await Send.OkAsync(new ApprovalDetailResponse(
            proposal.Id, proposal.ModelId, proposal.Status.ToString(),
            proposal.CreatedBy, proposal.CreatedAt,
            proposal.Justification, new DateTimeOffset(proposal.EffectiveAt.ToDateTime(TimeOnly.MinValue), TimeSpan.Zero),
            proposal.ApprovedBy, proposal.ApprovedAt, proposal.ApprovalNotes,
            proposal.ActivatedBy, proposal.ActivatedAt,
            Evidence: evidence), ct);
    }
}
