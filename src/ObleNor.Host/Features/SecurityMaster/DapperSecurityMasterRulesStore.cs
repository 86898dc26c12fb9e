/*
 * Keeps the local Security Master copy in PostgreSQL. sync_state is a single row with id 1 holding
 * the last synced version and its time. rules holds the rules, and sync_results holds each sync's
 * JSON result under its idempotency key. The two reads open their own connections. The write runs
 * on the caller's connection, so it commits or rolls back with the caller's transaction.
 */
using System.Data.Common;
using System.Text.Json;
using Dapper;
using Npgsql;
using ObleNor.BuildingBlocks.Time;
using ObleNor.Modules.ModelOperations.Application.Services;
using ObleNor.Modules.ModelOperations.Domain;

namespace ObleNor.Host.Features.SecurityMaster;

/// <summary>
/// The local copy of the Security Master: its rules, the version and time of the last sync, and
/// each sync's result under its idempotency key.
/// </summary>
public class DapperSecurityMasterRulesStore : ISecurityMasterRulesStore
{
    private readonly NpgsqlDataSource _dataSource;
    private readonly IClock _clock;

    public DapperSecurityMasterRulesStore(NpgsqlDataSource dataSource, IClock clock)
    {
        _dataSource = dataSource;
        _clock = clock;
    }

    public async Task<SecurityMasterState> GetCurrentStateAsync(CancellationToken cancellationToken)
    {
        await using var connection = await _dataSource.OpenConnectionAsync(cancellationToken);
        // Reading into a nullable tuple makes a missing sync_state row come back as null rather
        // than a default version and time.
        var sync = await connection.QueryFirstOrDefaultAsync<(int Version, DateTime LastSyncAt)?>(new CommandDefinition(
            "SELECT version, last_sync_at FROM security_master.sync_state WHERE id = 1", cancellationToken: cancellationToken));
        // Ordering by resource_name, then action, returns the rules in a stable order on every
        // read.
        var rules = await connection.QueryAsync<SecurityRule>(new CommandDefinition(
            """
            SELECT rule_id, resource_name, action, version, effective_at, expires_at, published_at, correlation_id
            FROM security_master.rules
            ORDER BY resource_name, action
            """, cancellationToken: cancellationToken));
        // Never synced: version 0 at the earliest time, which reads as stale.
        return new SecurityMasterState(sync?.Version ?? 0, sync?.LastSyncAt ?? new DateTime(0, DateTimeKind.Utc), rules.AsList());
    }

    public async Task<SyncResult?> GetResultByIdempotencyKeyAsync(string idempotencyKey, CancellationToken cancellationToken)
    {
        await using var connection = await _dataSource.OpenConnectionAsync(cancellationToken);
        var json = await connection.QueryFirstOrDefaultAsync<string>(new CommandDefinition(
            "SELECT result_json::text FROM security_master.sync_results WHERE idempotency_key = @idempotencyKey",
            new { idempotencyKey }, cancellationToken: cancellationToken));
        // Returns null when the key was never stored. Otherwise the jsonb text is deserialized
        // with default System.Text.Json options, the same defaults StoreSyncResultAsync serializes
        // with.
        return json is null ? null : JsonSerializer.Deserialize<SyncResult>(json);
    }

    public async Task StoreSyncResultAsync(DbConnection connection, string idempotencyKey, SyncResult result, CancellationToken cancellationToken)
    {
        // Both statements run in one command and share one @now. ON CONFLICT DO NOTHING keeps the
        // first result stored under a key, so a repeated key leaves it unchanged. sync_state,
        // however, is upserted to the result's NewVersion and the current time on every call.
        await connection.ExecuteAsync(new CommandDefinition(
            """
            INSERT INTO security_master.sync_results (idempotency_key, result_json, stored_at)
            VALUES (@idempotencyKey, CAST(@resultJson AS jsonb), @now)
            ON CONFLICT (idempotency_key) DO NOTHING;
            INSERT INTO security_master.sync_state (id, version, last_sync_at)
            VALUES (1, @version, @now)
            ON CONFLICT (id) DO UPDATE SET version = EXCLUDED.version, last_sync_at = EXCLUDED.last_sync_at;
            """,
            new { idempotencyKey, resultJson = JsonSerializer.Serialize(result), version = result.NewVersion, now = _clock.UtcNow },
            cancellationToken: cancellationToken));
    }
}
