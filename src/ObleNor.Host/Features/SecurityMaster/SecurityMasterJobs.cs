/*
 * Runs the Security Master sync as a background job, fans its result out as outbox events and
 * feeds those events to inbox consumers. The job takes the highest local rule version as its
 * starting point and delegates to the sync handler. Only when rules were applied does it write one
 * sync event, followed by one event per rule. The dispatcher later rereads every outbox row of
 * each consumer's event type, and the cache-invalidation consumer checks its inbox to skip events
 * it has already handled. The extension method wires these pieces into dependency injection.
 */
using System.Text.Json;
using ObleNor.Modules.ModelOperations.Application.Services;
using ObleNor.Modules.ModelOperations.Domain;
using Npgsql;

namespace ObleNor.Host.Features.SecurityMaster;

/// <summary>
/// Background job for explicit Security Master sync.
/// </summary>
public class SecurityMasterSyncJobHandler : ISecurityMasterSyncJob
{
    private readonly ISecurityMasterSyncHandler _syncHandler;
    private readonly ISecurityMasterEventPublisher _eventPublisher;
    private readonly NpgsqlDataSource _dataSource;

    public SecurityMasterSyncJobHandler(
        ISecurityMasterSyncHandler syncHandler,
        ISecurityMasterEventPublisher eventPublisher,
        NpgsqlDataSource dataSource)
    {
        _syncHandler = syncHandler;
        _eventPublisher = eventPublisher;
        _dataSource = dataSource;
    }

    public async Task ExecuteAsync(CancellationToken ct)
    {
        // This connection is used only for the version query, but it stays open until the method
        // returns, through the whole sync and the publishing.
        await using var connection = await _dataSource.OpenConnectionAsync(ct);

        // Get current local version
        await using var cmd = connection.CreateCommand();
        // COALESCE turns an empty table into 0, so a first run asks the remote master for rules
        // from version 0.
        cmd.CommandText = "SELECT COALESCE(MAX(version), 0) FROM security_master.rules;";
        object? result = await cmd.ExecuteScalarAsync(ct);
        int fromVersion = result != null ? Convert.ToInt32(result) : 0;

        // Perform sync
        string correlationId = Guid.NewGuid().ToString();
        // A new correlation id is drawn on every run and goes into the key.
        string idempotencyKey = SecurityMasterPolicy.CreateIdempotencyKey(fromVersion, correlationId);

        SyncResult syncResult = await _syncHandler.SyncAsync(fromVersion, idempotencyKey, correlationId, ct);

        // A failed sync, or a successful one that applied no rules, publishes nothing.
        if (syncResult.IsSuccess && syncResult.AppliedRules.Count > 0)
        {
            // Publish success event
            var evt = new SecurityMasterSyncedEvent
            {
                NewVersion = syncResult.NewVersion,
                RulesCount = syncResult.AppliedRules.Count,
                SyncedAt = DateTime.UtcNow,
                CorrelationId = correlationId
            };

            await _eventPublisher.PublishSyncCompletedAsync(evt, ct);

            // Also publish individual rule update events
            foreach (SecurityRule rule in syncResult.AppliedRules)
            {
                var ruleEvt = new PermissionRuleUpdatedEvent
                {
                    RuleId = rule.RuleId,
                    ResourceName = rule.ResourceName,
                    Action = rule.Action,
                    NewVersion = rule.Version,
                    UpdatedAt = DateTime.UtcNow,
                    CorrelationId = correlationId
                };

                await _eventPublisher.PublishRuleUpdatedAsync(ruleEvt, ct);
            }
        }
    }
}

/// <summary>
/// Inbox consumer for PermissionRuleUpdated events.
/// Invalidates permission cache for rules from remote Security Master.
/// </summary>
public class SecurityMasterCacheInvalidationConsumer : ISecurityMasterInboxConsumer
{
    private readonly IPermissionCacheInvalidator _cacheInvalidator;
    private readonly IInboxStore _inboxStore;

    /// <summary>
    /// The dispatcher matches this against the outbox event_type, so it must equal the EventType
    /// string that PermissionRuleUpdatedEvent writes.
    /// </summary>
    public string EventType => "PermissionRuleUpdated";

    public SecurityMasterCacheInvalidationConsumer(
        IPermissionCacheInvalidator cacheInvalidator,
        IInboxStore inboxStore)
    {
        _cacheInvalidator = cacheInvalidator;
        _inboxStore = inboxStore;
    }

    public async Task ConsumeAsync(string payload, CancellationToken ct)
    {
        // A literal JSON null yields the ArgumentException, while malformed JSON throws from the
        // deserializer instead.
        var evt = JsonSerializer.Deserialize<PermissionRuleUpdatedEvent>(payload)
            ?? throw new ArgumentException("Invalid payload");

        // The event's own id, not the outbox row id, is the inbox key, so the same event
        // dispatched again is recognized.
        string messageId = evt.EventId.ToString();

        // Idempotency check: skip if already processed
        bool alreadyProcessed = await _inboxStore.IsProcessedAsync(messageId, ct);
        if (alreadyProcessed)
            return;

        // Invalidation comes before the mark: if invalidation fails, the event stays unmarked and
        // is retried on the next dispatch; if the mark fails, the next dispatch invalidates again.
        try
        {
            // Invalidate cached permissions for this resource
            await _cacheInvalidator.InvalidateByResourceAsync(evt.ResourceName, ct);

            // Mark as processed
            await _inboxStore.MarkProcessedAsync(messageId, ct);
        }
        catch (Exception ex)
        {
            // Wrapping keeps the original exception as InnerException and adds the message id to
            // the text.
            throw new InvalidOperationException($"Failed to consume event {messageId}: {ex.Message}", ex);
        }
    }
}

/// <summary>
/// Hands each event of shared.outbox to the inbox consumer registered for its event type; the
/// consumer's inbox keeps an event from being handled twice.
/// </summary>
public class SecurityMasterEventDispatcher
{
    private readonly IEnumerable<ISecurityMasterInboxConsumer> _consumers;
    private readonly NpgsqlDataSource _dataSource;

    public SecurityMasterEventDispatcher(IEnumerable<ISecurityMasterInboxConsumer> consumers, NpgsqlDataSource dataSource)
    {
        _consumers = consumers;
        _dataSource = dataSource;
    }

    public async Task ExecuteAsync(CancellationToken ct)
    {
        // Consumers run one after another; an exception from any payload stops the rest of this
        // run, including later consumers.
        foreach (var consumer in _consumers)
        {
            await using var connection = await _dataSource.OpenConnectionAsync(ct);
            // Dapper buffers the rows by default, so all payloads are loaded before the first is
            // consumed; nothing here removes or flags outbox rows, so every run replays the full
            // history of that event type.
            var payloads = await Dapper.SqlMapper.QueryAsync<string>(connection,
                "SELECT payload FROM shared.outbox WHERE event_type = @EventType ORDER BY id", new { consumer.EventType });
            foreach (var payload in payloads)
                await consumer.ConsumeAsync(payload, ct);
        }
    }
}

/// <summary>
/// Dependency injection extension for Security Master jobs.
/// </summary>
public static class SecurityMasterJobsExtensions
{
    /// <summary>
    /// All registrations are scoped, so each scope gets its own publisher, job, consumer,
    /// invalidator, inbox store, sync handler, rules store and dispatcher.
    /// </summary>
    public static void AddSecurityMasterJobs(this IServiceCollection services)
    {
        services.AddScoped<ISecurityMasterEventPublisher, SecurityMasterEventPublisher>();
        services.AddScoped<ISecurityMasterSyncJob, SecurityMasterSyncJobHandler>();
        services.AddScoped<ISecurityMasterInboxConsumer, SecurityMasterCacheInvalidationConsumer>();
        services.AddScoped<IPermissionCacheInvalidator, PermissionCacheInvalidator>();
        services.AddScoped<IInboxStore, InboxStore>();
        services.AddScoped<ISecurityMasterSyncHandler, SecurityMasterSyncHandler>();
        services.AddScoped<ISecurityMasterRulesStore, DapperSecurityMasterRulesStore>();
        // RemoteSecurityMasterClient is registered as a typed client and receives its HttpClient
        // from the client factory.
        services.AddHttpClient<IRemoteSecurityMasterClient, RemoteSecurityMasterClient>();
        services.AddScoped<SecurityMasterEventDispatcher>();
    }
}
