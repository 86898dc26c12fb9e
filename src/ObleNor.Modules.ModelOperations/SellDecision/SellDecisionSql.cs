/*
 * Dapper-based data access for sell decisions and their evidence. Inserts write entity properties
 * as named parameters on a caller-supplied connection. Reads return only rows whose published_at
 * is not after the database clock, newest first, and a status update bumps the revision in place.
 */
using Dapper;
using Npgsql;
using System.Data;

namespace ObleNor.Modules.ModelOperations.SellDecision;

/// <summary>Implementation of ISellDecisionSql</summary>
public class SellDecisionSql : ISellDecisionSql
{
    public async Task InsertDecisionAsync(SellDecisionEntity decision, IDbConnection conn)
    {
        // OosPerformance is cast to jsonb, so the string must be valid JSON text; a bare number
        // such as "0.05" qualifies.
        const string sql = @"
    INSERT INTO model_operations.sell_decisions (
        id, model_id, status, pbo_score, dsr_metric, oos_performance,
        sell_priority, target_quantity, target_price, approval_id, execution_id,
        created_at, created_by, created_justification, published_at, correlation_id, revision
    ) VALUES (
        @id, @modelId, @status, @pboScore, @dsrMetric, @oosPerformance::jsonb,
        @sellPriority, @targetQuantity, @targetPrice, @approvalId, @executionId,
        @createdAt, @createdBy, @createdJustification, @publishedAt, @correlationId, @revision
    )";

        // Dapper binds each anonymous-object property to the @ parameter of the same name.
        await conn.ExecuteAsync(sql, new
        {
            decision.Id,
            decision.ModelId,
            decision.Status,
            decision.PboScore,
            decision.DsrMetric,
            decision.OosPerformance,
            decision.SellPriority,
            decision.TargetQuantity,
            decision.TargetPrice,
            decision.ApprovalId,
            decision.ExecutionId,
            decision.CreatedAt,
            decision.CreatedBy,
            decision.CreatedJustification,
            decision.PublishedAt,
            decision.CorrelationId,
            decision.Revision
        });
    }

    /// <summary>
    /// Evidence is inserted independently of the decision insert; no check that the decision exists
    /// is made here.
    /// </summary>
    public async Task InsertEvidenceAsync(SellDecisionEvidenceEntity evidence, IDbConnection conn)
    {
        const string sql = @"
    INSERT INTO model_operations.sell_decision_evidence (
        id, decision_id, evidence_type, evidence_url, validated_at, validator_email, comments, published_at, correlation_id
    ) VALUES (
        @id, @decisionId, @evidenceType, @evidenceUrl, @validatedAt, @validatorEmail, @comments, @publishedAt, @correlationId
    )";

        await conn.ExecuteAsync(sql, new
        {
            evidence.Id,
            evidence.DecisionId,
            evidence.EvidenceType,
            evidence.EvidenceUrl,
            evidence.ValidatedAt,
            evidence.ValidatorEmail,
            evidence.Comments,
            evidence.PublishedAt,
            evidence.CorrelationId
        });
    }

    public async Task<SellDecisionEntity?> GetDecisionByIdAsync(Guid id, Guid correlationId, IDbConnection conn)
    {
        // Both id and correlation id must match, and rows with published_at later than NOW() are
        // hidden. Ordering by published_at then revision with LIMIT 1 picks the newest row, and no
        // match returns null.
        const string sql = @"
    SELECT id, model_id, status, pbo_score, dsr_metric, oos_performance,
           sell_priority, target_quantity, target_price, approval_id, execution_id,
           created_at, created_by, created_justification, published_at, correlation_id, revision
    FROM model_operations.sell_decisions
    WHERE id = @id
      AND correlation_id = @correlationId
      AND published_at <= NOW()
    ORDER BY published_at DESC, revision DESC
    LIMIT 1";

        return await conn.QueryFirstOrDefaultAsync<SellDecisionEntity>(
            sql, new { id, correlationId });
    }

    public async Task<List<SellDecisionEntity>> GetDecisionsByStatusAsync(
        string status, int limit, int offset, IDbConnection conn)
    {
        // Pages by LIMIT and OFFSET over newest-first rows, so limit 20 with offset 40 returns the
        // third page of 20. Status is matched as exact text, in the enum-name form the handler
        // stores.
        const string sql = @"
    SELECT id, model_id, status, pbo_score, dsr_metric, oos_performance,
           sell_priority, target_quantity, target_price, approval_id, execution_id,
           created_at, created_by, created_justification, published_at, correlation_id, revision
    FROM model_operations.sell_decisions
    WHERE status = @status
      AND published_at <= NOW()
    ORDER BY published_at DESC, revision DESC
    LIMIT @limit OFFSET @offset";

        var result = await conn.QueryAsync<SellDecisionEntity>(
            sql, new { status, limit, offset });
        return result.ToList();
    }

    public async Task<List<SellDecisionEntity>> GetDecisionsByModelIdAsync(
        Guid modelId, int limit, int offset, IDbConnection conn)
    {
        // Same ordering and paging as the status query, keyed by model id.
        const string sql = @"
    SELECT id, model_id, status, pbo_score, dsr_metric, oos_performance,
           sell_priority, target_quantity, target_price, approval_id, execution_id,
           created_at, created_by, created_justification, published_at, correlation_id, revision
    FROM model_operations.sell_decisions
    WHERE model_id = @modelId
      AND published_at <= NOW()
    ORDER BY published_at DESC, revision DESC
    LIMIT @limit OFFSET @offset";

        var result = await conn.QueryAsync<SellDecisionEntity>(
            sql, new { modelId, limit, offset });
        return result.ToList();
    }

    public async Task UpdateDecisionStatusAsync(Guid id, string status, Guid correlationId, IDbConnection conn)
    {
        // Updates the existing row in place: revision goes up by one and published_at moves to
        // NOW(), so the row sorts first in the newest-first reads. A wrong id or correlation id
        // changes zero rows without raising an error.
        const string sql = @"
    UPDATE model_operations.sell_decisions
    SET status = @status,
        revision = revision + 1,
        published_at = NOW()
    WHERE id = @id
      AND correlation_id = @correlationId";

        await conn.ExecuteAsync(sql, new { id, status, correlationId });
    }

    public async Task<List<SellDecisionEvidenceEntity>> GetEvidenceByDecisionIdAsync(Guid decisionId, IDbConnection conn)
    {
        // Returns every visible evidence row for the decision, newest first, with no paging; an
        // unknown decision yields an empty list.
        const string sql = @"
    SELECT id, decision_id, evidence_type, evidence_url, validated_at, validator_email, comments, published_at, correlation_id
    FROM model_operations.sell_decision_evidence
    WHERE decision_id = @decisionId
      AND published_at <= NOW()
    ORDER BY published_at DESC";

        var result = await conn.QueryAsync<SellDecisionEvidenceEntity>(
            sql, new { decisionId });
        return result.ToList();
    }
}
