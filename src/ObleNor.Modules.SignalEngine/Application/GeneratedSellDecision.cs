/*
 * Immutable record holding one generated sell decision: the action and sizing, the policy,
 * evidence, data, model, config and code identifiers behind it, and its policy trace.
 */
using ObleNor.Modules.SignalEngine.Domain;

namespace ObleNor.Modules.SignalEngine.Application;

/// <summary>
/// Record equality compares PolicyTrace by list reference, so decisions whose traces have equal
/// entries in separate lists are unequal.
/// </summary>
public sealed record GeneratedSellDecision(
    Guid DecisionId,
    string Action,
    decimal SellRatioOfLot,
    decimal TargetSecurityPortfolioWeightAfter,
    string PolicyId,
    string ReasonCode,
    string EvidenceId,
    string DatasetId,
    string ModelVersion,
    string ConfigVersion,
    string CodeSha,
    string DecisionContractVersion,
    int PolicyTraceSchemaVersion,
    bool ReentryEligible,
    IReadOnlyList<PolicyTraceEntry> PolicyTrace,
    DateTimeOffset CreatedAt,
    bool Replayed);
