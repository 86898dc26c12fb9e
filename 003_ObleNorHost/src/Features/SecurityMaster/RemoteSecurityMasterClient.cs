namespace ObleNor.Host.Features.SecurityMaster;

/// <summary>
/// Cache invalidation service for permission rules.
/// </summary>
public class PermissionCacheInvalidator : IPermissionCacheInvalidator
{
    public async Task InvalidateByResourceAsync(string resourceName, CancellationToken ct)
    {
        await Task.Delay(10, ct);
    }
}

/// <summary>
/// Inbox store for PermissionRuleUpdated events.
/// </summary>
public class InboxStore : IInboxStore
{
    /// <summary>
    /// This always reports not processed, so every delivery runs invalidation again.
    /// </summary>
    public async Task<bool> IsProcessedAsync(string messageId, CancellationToken ct)
    {
        await Task.Delay(5, ct);
        return false;
    }

    /// <summary>
    /// Nothing is recorded here, so later IsProcessedAsync calls are unaffected.
    /// </summary>
    public async Task MarkProcessedAsync(string messageId, CancellationToken ct)
    {
        await Task.Delay(5, ct);
    }
}
