/*
 * Sync outcome: success flag, new version, applied rules, conflicts and an optional error message.
 */
namespace ObleNor.Modules.ModelOperations.Domain;

public record SyncResult(
    bool IsSuccess,
    int NewVersion,
    List<SecurityRule> AppliedRules,
    List<string> Conflicts,
    string? ErrorMessage,
    string CorrelationId
);
