using Hangfire;
using Microsoft.Extensions.Logging;
using ObleNor.BuildingBlocks.Data;
using ObleNor.BuildingBlocks.Reliability;
using ObleNor.BuildingBlocks.Time;
using ObleNor.Host.Consumers;

namespace ObleNor.Host.Jobs;

/// <summary>
/// Hangfire job that hands unpublished outbox messages to every registered consumer, then marks
/// them published. A consumer's inbox row keeps a redelivered message from reaching it twice; a
/// consumer that throws leaves the message unpublished for the next run.
/// </summary>
public sealed class OutboxRelayJob(
    DapperOutboxMessageReader reader,
    IEnumerable<IOutboxEventConsumer> consumers,
    IInboxStore inbox,
    IDbConnectionFactory connectionFactory,
    IClock clock,
    ILogger<OutboxRelayJob> logger)
{
    private static readonly Action<ILogger, string, Guid, Exception?> LogRelayFailed =
        LoggerMessage.Define<string, Guid>(
            LogLevel.Warning,
            new EventId(1, nameof(LogRelayFailed)),
            "Outbox message {EventType} {MessageId} stays unpublished for the next run.");

    [Queue("q-control")]
    [DisableConcurrentExecution(timeoutInSeconds: 300)]
    [AutomaticRetry(Attempts = 0)]
    public async Task ExecuteAsync(CancellationToken ct = default)
    {
        foreach (var message in await reader.GetUnpublishedAsync(100, ct))
        {
            try
            {
                foreach (var consumer in consumers)
                {
                    // The inbox row commits only with a consumer that returned, so one that threw
                    // gets the message again.
                    await using var connection = await connectionFactory.OpenAsync(ct);
                    await using var transaction = await connection.BeginTransactionAsync(ct);
                    if (await inbox.TryBeginAsync(connection, transaction, consumer.GetType().Name, message.MessageId, message.PayloadHash, clock.UtcNow, ct))
                        await consumer.ConsumeAsync(message, ct);
                    await transaction.CommitAsync(ct);
                }

                await reader.MarkPublishedAsync(message.MessageId, clock.UtcNow, ct);
            }
            catch (Exception ex)
            {
                LogRelayFailed(logger, message.EventType, message.MessageId, ex);
            }
        }
    }
}
