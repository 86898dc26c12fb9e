/*
 * Claims a message for a named consumer by inserting its (consumer, message id) pair, which the
 * conflict rule lets in only once. It runs on the caller's connection and optional transaction, so
 * the claim commits or rolls back with the consumer's work.
 */
using System.Data.Common;
using Dapper;

namespace ObleNor.BuildingBlocks.Reliability;

public sealed class DapperInboxStore : IInboxStore
{
    private const string Sql = """
insert into building_blocks.inbox_message
(consumer, message_id, received_at, payload_hash)
values (@Consumer, @MessageId, @ReceivedAt, @PayloadHash)
on conflict (consumer, message_id) do nothing;
""";

    public async Task<bool> TryBeginAsync(
        DbConnection connection,
        DbTransaction? transaction,
        string consumer,
        Guid messageId,
        string payloadHash,
        DateTimeOffset receivedAt,
        CancellationToken cancellationToken)
    {
        var rows = await connection.ExecuteAsync(new CommandDefinition(
            Sql,
            new { Consumer = consumer, MessageId = messageId, PayloadHash = payloadHash, ReceivedAt = receivedAt },
            transaction,
            cancellationToken: cancellationToken));

        // Zero rows means the pair already existed and the message should be skipped.
        return rows == 1;
    }
}
