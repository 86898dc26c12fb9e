/*
 * Stores approval proposals, their evidence and their workflow events in PostgreSQL through
 * Dapper. Each method opens its own NpgsqlConnection from the stored connection string and
 * disposes it when done. A proposal is inserted first; MarkProposedAsync,
 * UpdateProposalStatusAsync and ActivateProposalAsync then fill in the stage columns. Evidence and
 * events are separate rows linked by approval_proposal_id. Status is written as the upper-cased
 * ApprovalStatus name, and the two status-changing updates refresh published_at and add one to
 * revision.
 */
namespace ObleNor.Modules.ModelOperations.Features.ApprovalWorkflow;

using Dapper;
using Npgsql;
using ObleNor.Modules.ModelOperations.Domain.ApprovalWorkflow;

public class ApprovalWorkflowSql
{
    private readonly string _connectionString;

    public ApprovalWorkflowSql(string connectionString)
    {
        _connectionString = connectionString;
    }

    /// <summary>
    /// Lookup by proposal ID.
    /// </summary>
    public async Task<ApprovalProposal?> GetProposalAsync(Guid proposalId, CancellationToken ct = default)
    {
        using var conn = new NpgsqlConnection(_connectionString);

        const string sql = @"SELECT id, model_id, status, created_by, created_at, justification, effective_at,
       proposed_at, approved_by, approved_at, approval_notes, activated_by, activated_at,
       published_at, revision, correlation_id
FROM model_operations.approval_proposals
WHERE id = @proposalId";

        // Returns null when no proposal has that id. Only proposal columns are read, so Evidence
        // and Events stay empty lists.
        return await conn.QueryFirstOrDefaultAsync<ApprovalProposal>(sql, new { proposalId });
    }

    /// <summary>
    /// List proposals with optional filters.
    /// </summary>
    public async Task<List<ApprovalProposal>> ListProposalsAsync(
        ApprovalStatus? status = null,
        Guid? modelId = null,
        int limit = 50,
        int offset = 0,
        CancellationToken ct = default)
    {
        using var conn = new NpgsqlConnection(_connectionString);

        // Each filter switches off when its parameter is null, because CAST(NULL AS VARCHAR) IS
        // NULL is true. The explicit casts give PostgreSQL a type for parameters that may arrive
        // as null.
        const string sql = @"SELECT id, model_id, status, created_by, created_at, justification, effective_at,
       proposed_at, approved_by, approved_at, approval_notes, activated_by, activated_at,
       published_at, revision, correlation_id
FROM model_operations.approval_proposals
WHERE (CAST(@status AS VARCHAR) IS NULL OR status = CAST(@status AS VARCHAR))
  AND (@modelId::UUID IS NULL OR model_id = @modelId)
ORDER BY created_at DESC
LIMIT @limit OFFSET @offset";

        // The status enum name is upper-cased, so a member named Active is sent as "ACTIVE"; a
        // null status stays null through ?. and disables that filter. Results are newest first, so
        // offset 50 with limit 50 returns the second page.
        var result = await conn.QueryAsync<ApprovalProposal>(
            sql,
            new { status = status?.ToString().ToUpper(), modelId, limit, offset });
        return result.ToList();
    }

    /// <summary>
    /// Insert a new approval proposal.
    /// </summary>
    public async Task<Guid> InsertProposalAsync(ApprovalProposal proposal, CancellationToken ct = default)
    {
        using var conn = new NpgsqlConnection(_connectionString);

        // Only creation columns are written here; proposed_at and the approval and activation
        // columns are filled later by the update methods. effective_at is sent as yyyy-MM-dd text
        // and cast to date. RETURNING id hands back the id supplied in proposal.Id.
        const string sql = @"INSERT INTO model_operations.approval_proposals
(id, model_id, status, created_by, created_at, justification, effective_at,
 published_at, revision, correlation_id)
VALUES (@id, @modelId, @status, @createdBy, @createdAt, @justification, @effectiveAt::date,
        @publishedAt, @revision, @correlationId)
RETURNING id";

        var id = await conn.QuerySingleAsync<Guid>(sql, new
        {
            id = proposal.Id,
            modelId = proposal.ModelId,
            status = proposal.Status.ToString().ToUpper(),
            createdBy = proposal.CreatedBy,
            createdAt = proposal.CreatedAt,
            justification = proposal.Justification,
            effectiveAt = proposal.EffectiveAt.ToString("yyyy-MM-dd"),
            publishedAt = proposal.PublishedAt,
            revision = proposal.Revision,
            correlationId = proposal.CorrelationId
        });

        return id;
    }

    /// <summary>
    /// Update proposal status at a specific stage (PROPOSED, APPROVED, ACTIVE, REJECTED, RETIRED).
    /// Records the approval time when an approver is given.
    /// </summary>
    public async Task UpdateProposalStatusAsync(
        Guid proposalId,
        ApprovalStatus newStatus,
        string? approvedBy = null,
        string? approvalNotes = null,
        CancellationToken ct = default)
    {
        using var conn = new NpgsqlConnection(_connectionString);

        // approved_by and approval_notes are overwritten with the values given, including nulls,
        // but approved_at keeps its old value when approvedBy is null. A later call without an
        // approver therefore clears approved_by and leaves the earlier approved_at in place.
        const string sql = @"UPDATE model_operations.approval_proposals
SET status = @status, approved_by = @approvedBy, approved_at = CASE WHEN @approvedBy IS NOT NULL THEN NOW() ELSE approved_at END,
    approval_notes = @approvalNotes, published_at = NOW(), revision = revision + 1
WHERE id = @proposalId";

        await conn.ExecuteAsync(sql, new
        {
            proposalId,
            status = newStatus.ToString().ToUpper(),
            approvedBy,
            approvalNotes
        });
    }

    /// <summary>
    /// Record when the proposal was submitted for review.
    /// </summary>
    public async Task MarkProposedAsync(Guid proposalId, DateTime proposedAt, CancellationToken ct = default)
    {
        using var conn = new NpgsqlConnection(_connectionString);

        // Only proposed_at changes; unlike the status updates, revision and published_at are left
        // as they are.
        const string sql = @"UPDATE model_operations.approval_proposals
SET proposed_at = @proposedAt
WHERE id = @proposalId";

        await conn.ExecuteAsync(sql, new { proposalId, proposedAt });
    }

    /// <summary>
    /// Activate an approved proposal.
    /// </summary>
    public async Task ActivateProposalAsync(Guid proposalId, string activatedBy, CancellationToken ct = default)
    {
        using var conn = new NpgsqlConnection(_connectionString);

        // The row is matched on id alone, so it becomes ACTIVE whatever its current status, and an
        // unknown id updates nothing without error.
        const string sql = @"UPDATE model_operations.approval_proposals
SET status = 'ACTIVE', activated_by = @activatedBy, activated_at = NOW(),
    published_at = NOW(), revision = revision + 1
WHERE id = @proposalId";

        await conn.ExecuteAsync(sql, new { proposalId, activatedBy });
    }

    /// <summary>
    /// Get evidence list for a proposal.
    /// </summary>
    public async Task<List<ApprovalEvidence>> GetEvidenceForProposalAsync(Guid proposalId, CancellationToken ct = default)
    {
        using var conn = new NpgsqlConnection(_connectionString);

        // Evidence is listed oldest published first, and an unknown proposal gives an empty list.
        const string sql = @"SELECT id, approval_proposal_id, evidence_type, evidence_url, reviewer_comment,
       published_at, correlation_id
FROM model_operations.approval_evidence
WHERE approval_proposal_id = @proposalId
ORDER BY published_at";

        var result = await conn.QueryAsync<ApprovalEvidence>(sql, new { proposalId });
        return result.ToList();
    }

    /// <summary>
    /// Insert evidence item.
    /// </summary>
    public async Task<Guid> InsertEvidenceAsync(ApprovalEvidence evidence, CancellationToken ct = default)
    {
        using var conn = new NpgsqlConnection(_connectionString);

        // The SQL parameter names differ from the property names, so the anonymous object below
        // maps each one explicitly.
        const string sql = @"INSERT INTO model_operations.approval_evidence
(id, approval_proposal_id, evidence_type, evidence_url, reviewer_comment, published_at, correlation_id)
VALUES (@id, @proposalId, @type, @url, @comment, @publishedAt, @correlationId)
RETURNING id";

        var id = await conn.QuerySingleAsync<Guid>(sql, new
        {
            id = evidence.Id,
            proposalId = evidence.ApprovalProposalId,
            type = evidence.EvidenceType,
            url = evidence.EvidenceUrl,
            comment = evidence.ReviewerComment,
            publishedAt = evidence.PublishedAt,
            correlationId = evidence.CorrelationId
        });

        return id;
    }

    /// <summary>
    /// Insert workflow event (status transitions, evidence added, etc.).
    /// </summary>
    public async Task<Guid> InsertEventAsync(ApprovalEvent evt, CancellationToken ct = default)
    {
        using var conn = new NpgsqlConnection(_connectionString);

        // Null Details is stored as an empty JSON object rather than NULL, because it is
        // serialized through ?? new() before the cast to JSONB.
        const string sql = @"INSERT INTO model_operations.approval_events
(id, approval_proposal_id, event_type, actor_email, event_at, details, published_at, correlation_id)
VALUES (@id, @proposalId, @type, @email, @at, @details::JSONB, @publishedAt, @correlationId)
RETURNING id";

        var id = await conn.QuerySingleAsync<Guid>(sql, new
        {
            id = evt.Id,
            proposalId = evt.ApprovalProposalId,
            type = evt.EventType,
            email = evt.ActorEmail,
            at = evt.EventAt,
            details = System.Text.Json.JsonSerializer.Serialize(evt.Details ?? new()),
            publishedAt = evt.PublishedAt,
            correlationId = evt.CorrelationId
        });

        return id;
    }
}
