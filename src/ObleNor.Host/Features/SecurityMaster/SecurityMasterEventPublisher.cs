/*
 * Turns sync outcomes into rows of shared.outbox. Two event shapes are defined: one for a
 * completed sync and one for each changed rule. Each publisher method opens its own pooled
 * connection, serializes the whole event as the payload and inserts it, with published_at set by
 * the database. Because every call commits on its own, events written before a later failure stay
 * in the table.
 */
using System.Text.Json;
using Npgsql;

namespace ObleNor.Host.Features.SecurityMaster;

/// <summary>
/// Domain event for Security Master sync completion.
/// </summary>
public class SecurityMasterSyncedEvent
{
    /// <summary>
    /// A fresh id for each new instance; deserializing a payload restores the id it was written
    /// with, and the consumer uses that id as its inbox message id.
    /// </summary>
    public Guid EventId { get; set; } = Guid.NewGuid();
    public string EventType { get; set; } = "SecurityMasterSynced";
    public int NewVersion { get; set; }
    public int RulesCount { get; set; }
    public DateTime SyncedAt { get; set; }
    public string CorrelationId { get; set; } = "";
}

/// <summary>
/// Domain event for permission rule updates.
/// </summary>
public class PermissionRuleUpdatedEvent
{
    public Guid EventId { get; set; } = Guid.NewGuid();
    public string EventType { get; set; } = "PermissionRuleUpdated";
    public Guid RuleId { get; set; }
    public string ResourceName { get; set; } = "";
    public string Action { get; set; } = "";
    public int NewVersion { get; set; }
    public DateTime UpdatedAt { get; set; }
    public string CorrelationId { get; set; } = "";
}

/// <summary>
/// Publisher for Security Master events (outbox pattern).
/// </summary>
public class SecurityMasterEventPublisher : ISecurityMasterEventPublisher
{
    private readonly NpgsqlDataSource _dataSource;

    public SecurityMasterEventPublisher(NpgsqlDataSource dataSource)
    {
        _dataSource = dataSource;
    }

    /// <summary>
    /// Called once for each successful sync that applied rules.
    /// </summary>
    public async Task PublishSyncCompletedAsync(SecurityMasterSyncedEvent evt, CancellationToken ct)
    {
        await using var connection = await _dataSource.OpenConnectionAsync(ct);

        await using var cmd = connection.CreateCommand();
        cmd.CommandText = @"INSERT INTO shared.outbox (aggregate_id, event_type, payload, published_at, correlation_id)
VALUES (@aggregateId, @eventType, @payload, CURRENT_TIMESTAMP, @correlationId);";

        cmd.Parameters.AddWithValue("@aggregateId", Guid.NewGuid()); // SecurityMaster is singleton, use New Guid
        cmd.Parameters.AddWithValue("@eventType", evt.EventType);
        // Default serializer options keep PascalCase names, which matches the consumer's default
        // case-sensitive deserialization.
        cmd.Parameters.AddWithValue("@payload", JsonSerializer.Serialize(evt));
        cmd.Parameters.AddWithValue("@correlationId", evt.CorrelationId);

        await cmd.ExecuteNonQueryAsync(ct);
    }

    public async Task PublishRuleUpdatedAsync(PermissionRuleUpdatedEvent evt, CancellationToken ct)
    {
        await using var connection = await _dataSource.OpenConnectionAsync(ct);

        await using var cmd = connection.CreateCommand();
        cmd.CommandText = @"INSERT INTO shared.outbox (aggregate_id, event_type, payload, published_at, correlation_id)
VALUES (@aggregateId, @eventType, @payload, CURRENT_TIMESTAMP, @correlationId);";

        // The rule id serves as the aggregate id, so every update to one rule shares it across
        // syncs.
        cmd.Parameters.AddWithValue("@aggregateId", evt.RuleId);
        cmd.Parameters.AddWithValue("@eventType", evt.EventType);
        cmd.Parameters.AddWithValue("@payload", JsonSerializer.Serialize(evt));
        cmd.Parameters.AddWithValue("@correlationId", evt.CorrelationId);

        await cmd.ExecuteNonQueryAsync(ct);
    }
}
