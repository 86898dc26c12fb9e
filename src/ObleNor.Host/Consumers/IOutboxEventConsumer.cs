using ObleNor.BuildingBlocks.Reliability;

namespace ObleNor.Host.Consumers;

/// <summary>
/// Interface for outbox event consumers.
/// Each consumer processes a specific domain event and triggers side effects.
/// </summary>
public interface IOutboxEventConsumer
{
    /// <summary>
    /// Throwing from an implementation is how a consumer signals that the message should be
    /// retried.
    /// </summary>
    Task ConsumeAsync(
        DapperOutboxMessageReader.OutboxMessageRow message,
        CancellationToken ct);
}
