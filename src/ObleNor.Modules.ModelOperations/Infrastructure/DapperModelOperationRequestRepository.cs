/*
 * Records a model operation request once per idempotency key. In the same transaction it writes
 * the initial REQUESTED status event and an outbox message. A duplicate key makes the insert
 * affect zero rows, which skips both follow-up writes. The method returns whether a new request
 * row was created.
 */
using System.Text.Json;
using Dapper;
using ObleNor.BuildingBlocks.Data;
using ObleNor.BuildingBlocks.Hashing;
using ObleNor.BuildingBlocks.Reliability;
using ObleNor.Modules.ModelOperations.Application;

namespace ObleNor.Modules.ModelOperations.Infrastructure;

public sealed class DapperModelOperationRequestRepository(IDbConnectionFactory connectionFactory, IOutboxWriter outboxWriter) : IModelOperationRequestRepository
{
    /// <summary>
    /// Every new request starts in REQUESTED, and a repeated idempotency_key is silently ignored
    /// rather than raising an error.
    /// </summary>
    private const string InsertSql = """
insert into evaluation.model_operation_request
(request_id, schedule_id, operation_code, scope_key, automation_mode, idempotency_key,
 dataset_id, data_hash, model_version, config_version, code_sha, contract_version,
 lifecycle_state, correlation_id, status, requested_at)
values
(@RequestId, @ScheduleId, @OperationCode, @ScopeKey, @AutomationMode, @IdempotencyKey,
 @DatasetId, @DataHash, @ModelVersion, @ConfigVersion, @CodeSha, @ContractVersion,
 @LifecycleState, @CorrelationId, 'REQUESTED', @RequestedAt)
on conflict (idempotency_key) do nothing;
""";

    /// <summary>
    /// A null from_status marks this as the first event in the request's status history.
    /// </summary>
    private const string InsertStatusEventSql = """
insert into evaluation.model_operation_status_event
(event_id, request_id, from_status, to_status, reason_code, payload_hash,
 actor_type, correlation_id, occurred_at)
values
(@EventId, @RequestId, null, 'REQUESTED', null, @PayloadHash,
 'SYSTEM', @CorrelationId, @OccurredAt);
""";

    public async Task<bool> AddAsync(ModelOperationRequest request, CancellationToken cancellationToken)
    {
        var connection = await connectionFactory.OpenAsync(cancellationToken);
        await using var _ = connection;
        // The transaction makes the request row, status event and outbox message commit together.
        // If anything throws before the commit, disposal discards all three. The outbox writer
        // receives this same connection and transaction.
        await using var transaction = await connection.BeginTransactionAsync(cancellationToken);
        var affected = await connection.ExecuteAsync(new CommandDefinition(InsertSql, new
        {
            request.RequestId, request.ScheduleId, request.OperationCode, request.ScopeKey, request.AutomationMode,
            request.IdempotencyKey, request.Context.VersionSet.DatasetId, request.Context.VersionSet.DataHash,
            request.Context.VersionSet.ModelVersion, request.Context.VersionSet.ConfigVersion,
            request.Context.VersionSet.CodeSha, request.Context.VersionSet.ContractVersion,
            request.Context.LifecycleState, request.CorrelationId, request.RequestedAt
        }, transaction, cancellationToken: cancellationToken));

        // affected is 1 for a newly inserted request and 0 when the idempotency key already
        // existed.
        if (affected == 1)
        {
            // The payload is serialized once, and its SHA-256 hash is reused for both the status
            // event and the outbox message, so the two records carry identical hashes.
            var payload = JsonSerializer.Serialize(new { request.RequestId, request.OperationCode, request.ScopeKey, request.AutomationMode, request.Context.VersionSet, NoMutation = "NO_AUTO_MODEL_MUTATION" });
            var payloadHash = ContentHasher.Sha256(payload);
            await connection.ExecuteAsync(new CommandDefinition(InsertStatusEventSql, new
            {
                EventId = Guid.NewGuid(),
                request.RequestId,
                PayloadHash = payloadHash,
                request.CorrelationId,
                OccurredAt = request.RequestedAt
            }, transaction, cancellationToken: cancellationToken));
            // The request id doubles as the outbox message id, and the request time is used as the
            // message time.
            var message = new OutboxMessage(request.RequestId, "ModelOperationRequested", 1, payload, request.CorrelationId, request.RequestedAt, payloadHash);
            await outboxWriter.AddAsync(connection, transaction, message, cancellationToken);
        }

        // The commit also runs on a duplicate, when nothing was written.
        await transaction.CommitAsync(cancellationToken);
        return affected == 1;
    }
}
