/*
 * Drives outbox publishing. GetUnpublishedAsync reads a batch of rows not yet marked published,
 * oldest first, and MarkPublishedAsync stamps one row after it has been sent. InsertInboxAsync
 * writes the same inbox claim row as the inbox store. Each method opens its own connection, so
 * reading a batch and marking it share no transaction, and a row read but not yet marked is
 * returned again by the next read.
 */
using Dapper;
using ObleNor.BuildingBlocks.Data;

namespace ObleNor.BuildingBlocks.Reliability;

public sealed class DapperOutboxMessageReader
{
    private readonly IDbConnectionFactory _connectionFactory;

    /// <summary>
    /// Column aliases match the record's property names so Dapper can map them; payload_json is
    /// cast to text for the string property.
    /// </summary>
    private const string SelectUnpublishedSql = """
select
    message_id as MessageId,
    event_type as EventType,
    schema_version as SchemaVersion,
    payload_json::text as PayloadJson,
    correlation_id as CorrelationId,
    occurred_at as OccurredAt,
    payload_hash as PayloadHash,
    attempt as Attempt
from building_blocks.outbox_message
where published_at is null
order by occurred_at asc
limit @BatchSize
""";

    /// <summary>
    /// The update has no published_at condition, so marking a row twice moves its time forward and
    /// adds to attempt again.
    /// </summary>
    private const string MarkPublishedSql = """
update building_blocks.outbox_message
set published_at = @PublishedAt, attempt = attempt + 1
where message_id = @MessageId
""";

    /// <summary>
    /// Unlike the inbox store, this runs on its own connection outside any caller transaction and
    /// gives no sign whether the row was new.
    /// </summary>
    private const string InsertInboxSql = """
insert into building_blocks.inbox_message
(consumer, message_id, received_at, payload_hash)
values (@Consumer, @MessageId, @ReceivedAt, @PayloadHash)
on conflict (consumer, message_id) do nothing
""";

    public DapperOutboxMessageReader(IDbConnectionFactory connectionFactory)
    {
        _connectionFactory = connectionFactory;
    }

    public async Task<IReadOnlyList<OutboxMessageRow>> GetUnpublishedAsync(int batchSize, CancellationToken cancellationToken)
    {
        await using var connection = await _connectionFactory.OpenAsync(cancellationToken);
        var rows = await connection.QueryAsync<OutboxMessageRow>(new CommandDefinition(
            SelectUnpublishedSql,
            new { BatchSize = batchSize },
            cancellationToken: cancellationToken));

        return rows.ToList();
    }

    public async Task MarkPublishedAsync(Guid messageId, DateTimeOffset publishedAt, CancellationToken cancellationToken)
    {
        await using var connection = await _connectionFactory.OpenAsync(cancellationToken);
        await connection.ExecuteAsync(new CommandDefinition(
            MarkPublishedSql,
            new { MessageId = messageId, PublishedAt = publishedAt },
            cancellationToken: cancellationToken));
    }

    public async Task InsertInboxAsync(
        string consumer,
        Guid messageId,
        DateTimeOffset receivedAt,
        string payloadHash,
        CancellationToken cancellationToken)
    {
        await using var connection = await _connectionFactory.OpenAsync(cancellationToken);
        await connection.ExecuteAsync(new CommandDefinition(
            InsertInboxSql,
            new { Consumer = consumer, MessageId = messageId, ReceivedAt = receivedAt, PayloadHash = payloadHash },
            cancellationToken: cancellationToken));
    }

    public sealed record OutboxMessageRow(
        Guid MessageId,
        string EventType,
        int SchemaVersion,
        string PayloadJson,
        string? CorrelationId,
        DateTime OccurredAt,
        string PayloadHash,
        int Attempt);
}
