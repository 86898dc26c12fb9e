/*
 * Pulls rule changes from the remote Security Master and commits the accepted ones locally.
 * SyncAsync first returns any result already stored under the idempotency key. Otherwise it
 * fetches the remote rules after the given version and compares them with the local state through
 * the policy. It then writes the policy's applied rules and the result record in one transaction.
 * Every exception after the idempotency lookup, cancellation included, comes back as a failed
 * SyncResult rather than a throw.
 */
using ObleNor.BuildingBlocks.Time;
using ObleNor.Modules.ModelOperations.Application.Services;
using ObleNor.Modules.ModelOperations.Domain;
using Npgsql;

namespace ObleNor.Host.Features.SecurityMaster;

/// <summary>
/// Application service handler for Security Master sync.
/// Orchestrates remote fetch → conflict detection → persistence.
/// </summary>
public class SecurityMasterSyncHandler : ISecurityMasterSyncHandler
{
    private readonly NpgsqlDataSource _dataSource;
    private readonly IRemoteSecurityMasterClient _remoteClient;
    private readonly ISecurityMasterRulesStore _store;
    private readonly IClock _clock;

    public SecurityMasterSyncHandler(
        NpgsqlDataSource dataSource,
        IRemoteSecurityMasterClient remoteClient,
        ISecurityMasterRulesStore store,
        IClock clock)
    {
        _dataSource = dataSource;
        _remoteClient = remoteClient;
        _store = store;
        _clock = clock;
    }

    public async Task<SyncResult> SyncAsync(
        int fromVersion,
        string idempotencyKey,
        string correlationId,
        CancellationToken cancellationToken)
    {
        // Step 1: Idempotency check
        SyncResult? cachedResult = await _store.GetResultByIdempotencyKeyAsync(idempotencyKey, cancellationToken);
        // This lookup sits outside the try, so a failure here propagates to the caller instead of
        // becoming a failed result.
        if (cachedResult != null)
            return cachedResult;

        try
        {
            // Step 2: Fetch remote rules
            (int remoteVersion, List<SecurityRule> remoteRules) = await _remoteClient.GetRulesAsync(
                fromVersion,
                cancellationToken);

            // Step 3: Get local state
            SecurityMasterState localState = await _store.GetCurrentStateAsync(cancellationToken);

            // Step 4: Resolve sync conflict
            var state = new SyncState(
                localState.Version,
                remoteVersion,
                localState.Rules.ToList(),
                remoteRules.ToList(),
                idempotencyKey,
                correlationId);

            // In this method only the rules the policy returns in AppliedRules are written; the
            // remote list itself is not persisted directly.
            SyncResult result = SecurityMasterPolicy.ResolveSyncConflict(state);

            // A rejected sync returns before anything is stored, so its result is not cached under
            // the key and the same key can be tried again.
            if (!result.IsSuccess)
                return result;

            // Step 5: Persist new rules atomically
            await using var connection = await _dataSource.OpenConnectionAsync(cancellationToken);
            await using var transaction = await connection.BeginTransactionAsync(cancellationToken);

            try
            {
                foreach (SecurityRule rule in result.AppliedRules)
                {
                    await PersistRuleAsync(connection, rule, cancellationToken);
                }

                // Step 6: Store sync result for idempotency
                await _store.StoreSyncResultAsync(connection, idempotencyKey, result, cancellationToken);

                // Commands on this connection run inside the open transaction, so the rules and
                // the cached result are committed together or not at all.
                await transaction.CommitAsync(cancellationToken);
                return result;
            }
            catch
            {
                // The rethrow reaches the outer catch, which turns it into a failed result.
                await transaction.RollbackAsync(cancellationToken);
                throw;
            }
        }
        catch (Exception ex)
        {
            // The failed result reports fromVersion as its version, with no applied rules and the
            // exception message as its only conflict.
            return new SyncResult(
                IsSuccess: false,
                fromVersion,
                new List<SecurityRule>(),
                new List<string> { ex.Message },
                $"Sync failed: {ex.Message}",
                correlationId);
        }
    }

    /// <summary>
    /// Upserts one rule on the caller's connection, so the upsert runs inside the caller's open
    /// transaction.
    /// </summary>
    private async Task PersistRuleAsync(
        NpgsqlConnection connection,
        SecurityRule rule,
        CancellationToken ct)
    {
        await using var cmd = connection.CreateCommand();
        // An existing row is updated only when the incoming published_at is strictly newer; an
        // equal or older copy leaves it untouched and revision unchanged. The update takes the
        // newer copy's resource, action, effective time and expiry with its version.
        cmd.CommandText = @"INSERT INTO security_master.rules (rule_id, resource_name, action, version, effective_at, expires_at, published_at, correlation_id, revision)
VALUES (@ruleId, @resourceName, @action, @version, @effectiveAt, @expiresAt, @publishedAt, @correlationId, 1)
ON CONFLICT(rule_id) DO UPDATE SET
  resource_name = EXCLUDED.resource_name,
  action = EXCLUDED.action,
  effective_at = EXCLUDED.effective_at,
  expires_at = EXCLUDED.expires_at,
  version = EXCLUDED.version,
  published_at = EXCLUDED.published_at,
  revision = security_master.rules.revision + 1
WHERE EXCLUDED.published_at > security_master.rules.published_at;";

        cmd.Parameters.AddWithValue("@ruleId", rule.RuleId);
        cmd.Parameters.AddWithValue("@resourceName", rule.ResourceName);
        cmd.Parameters.AddWithValue("@action", rule.Action);
        cmd.Parameters.AddWithValue("@version", rule.Version);
        cmd.Parameters.AddWithValue("@effectiveAt", rule.EffectiveAt);
        // ADO.NET sends SQL NULL only as DBNull.Value, so a missing expiry is converted here.
        cmd.Parameters.AddWithValue("@expiresAt", rule.ExpiresAt != null ? rule.ExpiresAt : DBNull.Value);
        // Example: a stored row published at 10:00 with revision 3 becomes revision 4 when a copy
        // published at 10:05 arrives.
        cmd.Parameters.AddWithValue("@publishedAt", rule.PublishedAt);
        // correlation_id is set only on insert; the update list leaves it out, so an updated row
        // keeps the correlation id of its first insert.
        cmd.Parameters.AddWithValue("@correlationId", rule.CorrelationId);

        await cmd.ExecuteNonQueryAsync(ct);
    }
}
