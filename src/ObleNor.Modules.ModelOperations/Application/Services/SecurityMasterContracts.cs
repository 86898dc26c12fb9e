using System.Data.Common;
using ObleNor.Modules.ModelOperations.Domain;

namespace ObleNor.Modules.ModelOperations.Application.Services;

/// <summary>
/// The local copy of the Security Master: the version reached by the last sync, its time in UTC,
/// and the stored rules.
/// </summary>
public sealed record SecurityMasterState(int Version, DateTime LastSyncAt, IReadOnlyList<SecurityRule> Rules);

public interface ISecurityMasterRulesStore
{
    Task<SecurityMasterState> GetCurrentStateAsync(CancellationToken cancellationToken);
    Task<SyncResult?> GetResultByIdempotencyKeyAsync(string idempotencyKey, CancellationToken cancellationToken);
    /// <summary>
    /// Stores the result and the version and time it reached, on the caller's connection so the
    /// write joins the caller's transaction.
    /// </summary>
    Task StoreSyncResultAsync(DbConnection connection, string idempotencyKey, SyncResult result, CancellationToken cancellationToken);
}

public interface ISecurityMasterSyncHandler
{
    Task<SyncResult> SyncAsync(int fromVersion, string idempotencyKey, string correlationId, CancellationToken cancellationToken);
}

/// <summary>
/// The remote Security Master: its current version and the rules published after fromVersion.
/// </summary>
public interface IRemoteSecurityMasterClient
{
    Task<(int Version, List<SecurityRule> Rules)> GetRulesAsync(int fromVersion, CancellationToken cancellationToken);
}
