/*
 * Adds an outbox message within the caller's transaction, so it is stored only if that work
 * commits; a message id already present is left unchanged.
 */
using System.Data.Common;
using Dapper;

namespace ObleNor.BuildingBlocks.Reliability;

public sealed class DapperOutboxWriter : IOutboxWriter
{
    /// <summary>
    /// The payload is cast to jsonb, so text that is not valid JSON fails the insert.
    /// </summary>
    private const string Sql = """
insert into building_blocks.outbox_message
(message_id, event_type, schema_version, payload_json, correlation_id, occurred_at, payload_hash)
values (@MessageId, @EventType, @SchemaVersion, cast(@PayloadJson as jsonb), @CorrelationId, @OccurredAt, @PayloadHash)
on conflict (message_id) do nothing;
""";

    public Task AddAsync(
        DbConnection connection,
        DbTransaction transaction,
        OutboxMessage message,
        CancellationToken cancellationToken)
    {
        return connection.ExecuteAsync(new CommandDefinition(
            Sql,
            message,
            transaction,
            cancellationToken: cancellationToken));
    }
}
