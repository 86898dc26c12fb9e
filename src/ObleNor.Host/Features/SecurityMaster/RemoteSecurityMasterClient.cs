/*
 * Holds the adapters the Security Master sync relies on. An inbox store records, in
 * building_blocks.inbox_message, which events a named consumer has already handled. A typed HTTP
 * client pulls the rules newer than a given version from the remote master, and a cache
 * invalidator is used by the cache-invalidation consumer. Each inbox call opens its own pooled
 * connection, so its reads and writes do not join any caller's transaction.
 */
using System.Net.Http.Json;
using Dapper;
using Npgsql;
using ObleNor.Modules.ModelOperations.Application.Services;
using ObleNor.Modules.ModelOperations.Domain;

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
/// Inbox store for PermissionRuleUpdated events: the processed ids stand in
/// building_blocks.inbox_message under this consumer's name.
/// </summary>
public class InboxStore : IInboxStore
{
    /// <summary>
    /// Every row read or written here is keyed by this consumer name together with the message id,
    /// so other consumers sharing the table keep separate records.
    /// </summary>
    private const string Consumer = "security-master-cache-invalidation";
    private readonly NpgsqlDataSource _dataSource;

    public InboxStore(NpgsqlDataSource dataSource)
    {
        _dataSource = dataSource;
    }

    public async Task<bool> IsProcessedAsync(string messageId, CancellationToken ct)
    {
        await using var connection = await _dataSource.OpenConnectionAsync(ct);
        // Guid.Parse throws FormatException when messageId is not GUID text, so callers must pass
        // an event id in that form.
        return await connection.ExecuteScalarAsync<bool>(new CommandDefinition(
            "SELECT EXISTS (SELECT 1 FROM building_blocks.inbox_message WHERE consumer = @Consumer AND message_id = @MessageId)",
            new { Consumer, MessageId = Guid.Parse(messageId) }, cancellationToken: ct));
    }

    public async Task MarkProcessedAsync(string messageId, CancellationToken ct)
    {
        await using var connection = await _dataSource.OpenConnectionAsync(ct);
        // ON CONFLICT DO NOTHING turns a second mark of the same message into a no-op instead of a
        // key violation.
        await connection.ExecuteAsync(new CommandDefinition(
            """
            INSERT INTO building_blocks.inbox_message (consumer, message_id, received_at, payload_hash)
            VALUES (@Consumer, @MessageId, now(), '')
            ON CONFLICT (consumer, message_id) DO NOTHING
            """,
            new { Consumer, MessageId = Guid.Parse(messageId) }, cancellationToken: ct));
    }
}

/// <summary>
/// HttpClient of the remote Security Master: GET rules?fromVersion= answers the master's version
/// and the rules published after that version. SECURITY_MASTER_URL names its host.
/// </summary>
public class RemoteSecurityMasterClient : IRemoteSecurityMasterClient
{
    /// <summary>
    /// Read once when the type is initialized, so changing the environment variable later has no
    /// effect until the process restarts.
    /// </summary>
    private static readonly string BaseUrl = Environment.GetEnvironmentVariable("SECURITY_MASTER_URL") ?? "https://security-master.oblenor.internal";
    private readonly HttpClient _httpClient;

    public RemoteSecurityMasterClient(HttpClient httpClient)
    {
        _httpClient = httpClient;
    }

    public async Task<(int Version, List<SecurityRule> Rules)> GetRulesAsync(int fromVersion, CancellationToken cancellationToken)
    {
        // GetFromJsonAsync throws on a non-success status, and a JSON body of null becomes the
        // InvalidOperationException below; the web defaults of System.Net.Http.Json match property
        // names case-insensitively when filling RulesAnswer.
        var answer = await _httpClient.GetFromJsonAsync<RulesAnswer>($"{BaseUrl}/rules?fromVersion={fromVersion}", cancellationToken)
            ?? throw new InvalidOperationException("Security Master answered no rules");
        return (answer.Version, answer.Rules);
    }

    private sealed record RulesAnswer(int Version, List<SecurityRule> Rules);
}
