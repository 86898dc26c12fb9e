/*
 * Serves POST /approvals/{id}/approve. It reads the caller's email and role claims and hands the
 * request's notes and evidence to ApproveApprovalHandler with a fresh correlation id. It then
 * reloads the proposal to report when it was approved.
 */
using FastEndpoints;
using ObleNor.BuildingBlocks.Time;
using ObleNor.Modules.ModelOperations.Domain.ApprovalWorkflow;

namespace ObleNor.Modules.ModelOperations.Features.ApprovalWorkflow;

public record ApproveApprovalResponse(Guid Id, string Status, DateTime ApprovedAt);

public class ApproveApprovalEndpoint : Endpoint<ApproveApprovalRequest, ApproveApprovalResponse>
{
    private readonly ApproveApprovalHandler _handler;
    private readonly ApprovalWorkflowSql _sql;
    private readonly IClock _clock;

    public ApproveApprovalEndpoint(
        ApproveApprovalHandler handler,
        ApprovalWorkflowSql sql,
        IClock clock)
    {
        _handler = handler;
        _sql = sql;
        _clock = clock;
    }

    public override void Configure()
    {
        Post("/approvals/{id}/approve");
        AllowAnonymous();
    }

    public override async Task HandleAsync(ApproveApprovalRequest req, CancellationToken ct)
    {
        var proposalId = Route<Guid>("id");
        // Missing claims fall back to "anonymous" and "Guest". A "Guest" role fails the Checker
        // check, so the handler throws UnauthorizedAccessException.
        var userEmail = HttpContext.User.FindFirst("email")?.Value ?? "anonymous";
        var userRole = HttpContext.User.FindFirst("role")?.Value ?? "Guest";

        // Convert evidence DTOs to tuples
        var evidenceList = req.Evidence
            .Select(e => (Type: e.EvidenceType, Url: e.EvidenceUrl, Comment: e.Comment))
            .ToList();

        await _handler.Handle(proposalId, userEmail, userRole, req.ApprovalNotes, evidenceList, Guid.NewGuid(), ct);

        // The proposal is reloaded after the handler so the response carries the stored
        // ApprovedAt. If that value is null, the current clock time is sent instead.
        var proposal = await _sql.GetProposalAsync(proposalId, ct);
        await Send.OkAsync(new ApproveApprovalResponse(
            proposalId,
            "APPROVED",
            proposal.ApprovedAt ?? _clock.UtcNow.UtcDateTime
        ), ct);
    }
}
