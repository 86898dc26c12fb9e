/*
 * Versioned rule pairing a resource name and action, with effective and optional expiry times.
 */
namespace ObleNor.Modules.ModelOperations.Domain;

public record SecurityRule(
    Guid RuleId,
    string ResourceName,
    string Action,
    int Version,
    DateTime EffectiveAt,
    DateTime? ExpiresAt,
    DateTime PublishedAt,
    string CorrelationId
);
