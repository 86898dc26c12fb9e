/*
 * Local and remote versions and rules for a sync, plus idempotency and correlation keys.
 */
namespace ObleNor.Modules.ModelOperations.Domain;

public record SyncState(
    int LocalVersion,
    int RemoteVersion,
    List<SecurityRule> LocalRules,
    List<SecurityRule> RemoteRules,
    string IdempotencyKey,
    string CorrelationId
);
