/*
 * Writes a trade's status change and an outbox message in one database transaction, so either both
 * are stored or neither is. The event is serialized to JSON and wrapped in an OutboxMessage with a
 * fresh message id, schema version 1 and a SHA-256 hash of the payload text. The trade update and
 * the outbox insert then run on the same connection and transaction before the commit.
 */
using System.Text.Json;
using ObleNor.BuildingBlocks.Data;
using ObleNor.BuildingBlocks.Hashing;
using ObleNor.BuildingBlocks.Reliability;
using ObleNor.BuildingBlocks.Time;

namespace ObleNor.Modules.ModelOperations.TradeExecution;

/// <summary>
/// Helper class for trade outbox operations
/// </summary>
internal static class TradeOutboxPublisher
{
    public static async Task UpdateAndPublishAsync<T>(
        IDbConnectionFactory connectionFactory,
        ITradeSql sql,
        IOutboxWriter outbox,
        IClock clock,
        Trade trade,
        JsonElement? kisResponse,
        string eventType,
        T @event,
        Guid correlationId,
        CancellationToken ct)
        where T : class
    {
        var payloadJson = JsonSerializer.Serialize(@event);
        // Each call creates a new MessageId, so calling twice for the same change adds two outbox
        // messages.
        var message = new OutboxMessage(
            MessageId: Guid.NewGuid(),
            EventType: eventType,
            SchemaVersion: 1,
            PayloadJson: payloadJson,
            CorrelationId: correlationId.ToString(),
            OccurredAt: clock.UtcNow,
            PayloadHash: ContentHasher.Sha256(payloadJson));

        // If either write throws, CommitAsync is never reached and the transaction is disposed
        // uncommitted, which rolls both writes back.
        await using var connection = await connectionFactory.OpenAsync(ct);
        await using var transaction = await connection.BeginTransactionAsync(ct);

        await sql.UpdateTradeStatusAsync(connection, transaction, trade, kisResponse, null, ct);
        await outbox.AddAsync(connection, transaction, message, ct);
        
        await transaction.CommitAsync(ct);
    }
}
