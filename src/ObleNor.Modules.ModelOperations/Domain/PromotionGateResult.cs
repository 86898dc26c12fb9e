/*
 * Records for a model promotion check. They carry the evaluation figures, the threshold figures to
 * compare against, and the resulting decision with its blockers, warnings, approval flag and
 * promotion mode.
 */
namespace ObleNor.Modules.ModelOperations.Domain;

public sealed record ModelEvaluationSnapshot(
    int OperationalIntegrityErrors,
    int ShadowTradingDays,
    int DistinctRegimes,
    decimal NetExpectedUtility,
    bool CalibrationStable,
    decimal FalseExitAnnualRate,
    decimal ReentryCaptureRate,
    decimal Pbo,
    decimal Dsr,
    bool PositiveUnderDoubleCost);

public sealed record PromotionGateThresholds(
    int MinimumShadowTradingDays,
    int MinimumDistinctRegimes,
    decimal MaximumFalseExitAnnualRate,
    decimal MinimumReentryCaptureRate,
    decimal MaximumPbo,
    decimal MinimumDsr);

public sealed record PromotionGateResult(
    GateDecision Decision,
    IReadOnlyList<string> Blockers,
    IReadOnlyList<string> Warnings,
    bool EvidenceOnly,
    bool HumanApprovalRequired,
    string PromotionMode);
