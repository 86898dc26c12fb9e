/*
 * Generates one sell decision per idempotency key. It first reads the approved context for the lot
 * and returns null, without opening a connection, when there is none. Otherwise it opens one
 * serializable transaction, returns any stored decision for the key as a replay, or evaluates the
 * policy chain, hashes and inserts the decision, and writes the outbox event. Committing once
 * keeps the row and the event together. Replays rebuild their result from the stored row through
 * PersistedDecision, not from a new evaluation.
 */
using Dapper;
using ObleNor.Modules.SignalEngine.Domain;
using System.Data;
using System.Text.Json;
using ObleNor.BuildingBlocks.Data;
using ObleNor.BuildingBlocks.Hashing;
using ObleNor.BuildingBlocks.Reliability;
using ObleNor.BuildingBlocks.Time;

namespace ObleNor.Modules.SignalEngine.Application;

public sealed class SellDecisionService : ISellDecisionService
{
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reading. The trace is
    /// written and read back with these same options, so the stored JSON must round-trip through
    /// them. They also shape the hash input and the event payload.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly IDbConnectionFactory connectionFactory;
    private readonly ISellDecisionContextReader contextReader;
    private readonly SellPolicyChain policyChain;
    private readonly IOutboxWriter outboxWriter;
    private readonly IClock clock;
    /// <summary>
    /// Each alias matches a PersistedDecision constructor parameter by name, so Dapper can build
    /// the record. policy_trace_json is cast to text so that it arrives as a string for ToResult to
    /// deserialize.
    /// </summary>
    private const string SelectExistingSql = """
        select
            decision_id as DecisionId,
            action as Action,
            sell_ratio_of_lot as SellRatioOfLot,
            target_security_portfolio_weight_after as TargetSecurityPortfolioWeightAfter,
            policy_id as PolicyId,
            reason_code as ReasonCode,
            evidence_id as EvidenceId,
            dataset_id as DatasetId,
            model_version as ModelVersion,
            config_version as ConfigVersion,
            code_sha as CodeSha,
            decision_contract_version as DecisionContractVersion,
            policy_trace_schema_version as PolicyTraceSchemaVersion,
            reentry_eligible as ReentryEligible,
            policy_trace_json::text as PolicyTraceJson,
            created_at as CreatedAt
        from signal_engine.signal_decision
        where idempotency_key = @IdempotencyKey;
        """;

    /// <summary>
    /// The on conflict clause needs a unique index or constraint on idempotency_key in PostgreSQL.
    /// With it, an insert whose key already exists affects zero rows instead of raising an error,
    /// and GenerateAsync treats that zero as a replay. The cast to jsonb parses the serialized
    /// trace text when the row is stored.
    /// </summary>
    private const string InsertSql = """
        insert into signal_engine.signal_decision
        (
            decision_id,
            position_lot_id,
            cycle_id,
            action,
            sell_ratio_of_lot,
            target_security_portfolio_weight_after,
            policy_id,
            priority,
            reason_code,
            evidence_id,
            dataset_id,
            model_version,
            config_version,
            code_sha,
            decision_contract_version,
            policy_trace_schema_version,
            reentry_eligible,
            policy_trace_json,
            idempotency_key,
            correlation_id,
            created_at,
            decision_hash
        )
        values
        (
            @DecisionId,
            @PositionLotId,
            @CycleId,
            @Action,
            @SellRatioOfLot,
            @TargetSecurityPortfolioWeightAfter,
            @PolicyId,
            @Priority,
            @ReasonCode,
            @EvidenceId,
            @DatasetId,
            @ModelVersion,
            @ConfigVersion,
            @CodeSha,
            @DecisionContractVersion,
            @PolicyTraceSchemaVersion,
            @ReentryEligible,
            cast(@PolicyTraceJson as jsonb),
            @IdempotencyKey,
            @CorrelationId,
            @CreatedAt,
            @DecisionHash
        )
        on conflict (idempotency_key) do nothing;
        """;

    public SellDecisionService(
        IDbConnectionFactory connectionFactory,
        ISellDecisionContextReader contextReader,
        SellPolicyChain policyChain,
        IOutboxWriter outboxWriter,
        IClock clock)
    {
        this.connectionFactory = connectionFactory;
        this.contextReader = contextReader;
        this.policyChain = policyChain;
        this.outboxWriter = outboxWriter;
        this.clock = clock;
    }

    /// <summary>
    /// Returns null when no approved context exists as of the command's time. Returns the stored
    /// decision with replayed set to true when the key is already used. Otherwise returns the new
    /// decision with replayed set to false.
    /// </summary>
    public async Task<GeneratedSellDecision?> GenerateAsync(GenerateSellDecisionCommand command, CancellationToken cancellationToken)
    {
        // The context is read before the connection opens, so this read is not part of the
        // transaction below.
        var context = await contextReader.GetApprovedAsync(command.PositionLotId, command.AsOf, cancellationToken);
        if (context is null)
            return null;

        await using var connection = await connectionFactory.OpenAsync(cancellationToken);
        // Serializable isolation makes the existence check and the insert behave as if they ran
        // alone. A concurrent conflicting transaction can fail with a serialization error rather
        // than both going ahead.
        await using var transaction = await connection.BeginTransactionAsync(IsolationLevel.Serializable, cancellationToken);
        var existing = await connection.QuerySingleOrDefaultAsync<PersistedDecision>(new CommandDefinition(
            SelectExistingSql,
            new { command.IdempotencyKey },
            transaction,
            cancellationToken: cancellationToken));
        // On a replay the policy chain is not run again, so the stored result stands even if the
        // context has changed since. The commit only ends the read-only transaction.
        if (existing is not null)
        {
            await transaction.CommitAsync(cancellationToken);
            return existing.ToResult(replayed: true);
        }

        var decision = policyChain.Evaluate(context.ToDomainInput());
        var now = clock.UtcNow;
        // The id and the timestamp are fixed once here. The hash, the row, the event and the
        // returned result all reuse them, so all four agree.
        var decisionId = Guid.NewGuid();
        var traceJson = JsonSerializer.Serialize(decision.PolicyTrace, JsonOptions);
        // The hash covers the decision id and the creation time, so two evaluations of identical
        // input still get different hashes. Renaming, adding or reordering members of this
        // anonymous object changes the serialized text and therefore every new hash.
        var decisionHash = ContentHasher.Sha256(JsonSerializer.Serialize(new
        {
            DecisionId = decisionId,
            context.PositionLotId,
            context.CycleId,
            decision.Action,
            decision.SellRatioOfLot,
            decision.TargetSecurityPortfolioWeightAfter,
            decision.PolicyId,
            decision.Priority,
            decision.ReasonCode,
            decision.EvidenceId,
            decision.DatasetId,
            decision.ModelVersion,
            decision.ConfigVersion,
            decision.CodeSha,
            DecisionContractVersion = SellPolicyContract.DecisionContractVersion,
            PolicyTraceSchemaVersion = SellPolicyContract.PolicyTraceSchemaVersion,
            decision.ReentryEligible,
            decision.PolicyTrace,
            CreatedAt = now
        }, JsonOptions));
        // Action is stored in the enum's own casing, as the event payload and the fresh result
        // carry it, so a replay reports the same action.
        var inserted = await connection.ExecuteAsync(new CommandDefinition(InsertSql, new
        {
            DecisionId = decisionId,
            context.PositionLotId,
            context.CycleId,
            Action = decision.Action.ToString(),
            decision.SellRatioOfLot,
            decision.TargetSecurityPortfolioWeightAfter,
            decision.PolicyId,
            decision.Priority,
            decision.ReasonCode,
            decision.EvidenceId,
            decision.DatasetId,
            decision.ModelVersion,
            decision.ConfigVersion,
            decision.CodeSha,
            DecisionContractVersion = SellPolicyContract.DecisionContractVersion,
            PolicyTraceSchemaVersion = SellPolicyContract.PolicyTraceSchemaVersion,
            decision.ReentryEligible,
            PolicyTraceJson = traceJson,
            command.IdempotencyKey,
            command.CorrelationId,
            CreatedAt = now,
            DecisionHash = decisionHash
        }, transaction, cancellationToken: cancellationToken));
        // Zero rows means another transaction stored this key between the check and the insert.
        // The winning row is read again and returned as a replay. The decision evaluated here is
        // dropped, and no outbox message is written for it.
        if (inserted == 0)
        {
            var replay = await connection.QuerySingleAsync<PersistedDecision>(new CommandDefinition(SelectExistingSql,
                new { command.IdempotencyKey }, transaction, cancellationToken: cancellationToken));
            await transaction.CommitAsync(cancellationToken);
            return replay.ToResult(replayed: true);
        }

        // The payload carries only part of the decision. SchemaVersion 2 matches the message
        // version passed to the outbox writer below, so the two numbers must be changed together.
        var payload = JsonSerializer.Serialize(new
        {
            DecisionId = decisionId,
            PositionLotId = context.PositionLotId,
            decision.PolicyId,
            Action = decision.Action.ToString(),
            decision.SellRatioOfLot,
            decision.TargetSecurityPortfolioWeightAfter,
            decision.EvidenceId,
            decision.DatasetId,
            ContractVersion = SellPolicyContract.DecisionContractVersion,
            SchemaVersion = 2,
            OccurredAt = now
        }, JsonOptions);
        // The message goes on the same connection and transaction, so the event exists only if the
        // decision row commits with it. The last argument is the hash of the payload text.
        await outboxWriter.AddAsync(connection, transaction, new OutboxMessage(
            Guid.NewGuid(),
            "SignalDecisionCreated",
            2,
            payload,
            command.CorrelationId,
            now,
            ContentHasher.Sha256(payload)), cancellationToken);
        await transaction.CommitAsync(cancellationToken);

        // A fresh result uses the in-memory trace rather than reading back the stored JSON. Its
        // Action string has the same enum casing that was stored, so a later replay reports the
        // same text.
        return new GeneratedSellDecision(
            decisionId,
            decision.Action.ToString(),
            decision.SellRatioOfLot,
            decision.TargetSecurityPortfolioWeightAfter,
            decision.PolicyId,
            decision.ReasonCode,
            decision.EvidenceId,
            decision.DatasetId,
            decision.ModelVersion,
            decision.ConfigVersion,
            decision.CodeSha,
            SellPolicyContract.DecisionContractVersion,
            SellPolicyContract.PolicyTraceSchemaVersion,
            decision.ReentryEligible,
            decision.PolicyTrace,
            now,
            false);
    }

    /// <summary>
    /// Row shape returned by SelectExistingSql. Parameter names and types must match the query's
    /// aliases and column types, or Dapper cannot construct the record.
    /// </summary>
    private sealed record PersistedDecision(
        Guid DecisionId,
        string Action,
        decimal SellRatioOfLot,
        decimal TargetSecurityPortfolioWeightAfter,
        string PolicyId,
        string ReasonCode,
        string EvidenceId,
        string DatasetId,
        string ModelVersion,
        string ConfigVersion,
        string CodeSha,
        string DecisionContractVersion,
        int PolicyTraceSchemaVersion,
        bool ReentryEligible,
        string PolicyTraceJson,
        DateTimeOffset CreatedAt)
    {
        /// <summary>
        /// The stored trace JSON is deserialized back into PolicyTraceEntry items. If the stored
        /// JSON is the literal null, an empty list is used instead.
        /// </summary>
        public GeneratedSellDecision ToResult(bool replayed)
        {
            return new GeneratedSellDecision(DecisionId, Action, SellRatioOfLot, TargetSecurityPortfolioWeightAfter,
                PolicyId, ReasonCode, EvidenceId, DatasetId, ModelVersion, ConfigVersion, CodeSha,
                DecisionContractVersion, PolicyTraceSchemaVersion, ReentryEligible,
                JsonSerializer.Deserialize<List<PolicyTraceEntry>>(PolicyTraceJson, JsonOptions) ?? [], CreatedAt,
                replayed);
        }
    }
}

/// <summary>
/// Implemented by SellDecisionService. A null result means no approved context was found.
/// </summary>
public interface ISellDecisionService
{
    Task<GeneratedSellDecision?> GenerateAsync(GenerateSellDecisionCommand command, CancellationToken cancellationToken);
}
