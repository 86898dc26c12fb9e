namespace ObleNor.Host.Features.SecurityMaster;

public interface ISecurityMasterEventPublisher
{
    Task PublishSyncCompletedAsync(SecurityMasterSyncedEvent evt, CancellationToken ct);
    Task PublishRuleUpdatedAsync(PermissionRuleUpdatedEvent evt, CancellationToken ct);
}

public interface ISecurityMasterSyncJob
{
    Task ExecuteAsync(CancellationToken ct);
}

/// <summary>
/// Handles the outbox events of one event type.
/// </summary>
public interface ISecurityMasterInboxConsumer
{
    string EventType { get; }
    Task ConsumeAsync(string payload, CancellationToken ct);
}

public interface IPermissionCacheInvalidator
{
    Task InvalidateByResourceAsync(string resourceName, CancellationToken ct);
}

/// <summary>
/// Remembers which message ids a consumer has already handled.
/// </summary>
public interface IInboxStore
{
    Task<bool> IsProcessedAsync(string messageId, CancellationToken ct);
    Task MarkProcessedAsync(string messageId, CancellationToken ct);
}
