/*
 * Checks a model evaluation snapshot against approved thresholds and a few fixed rules. It runs
 * every check rather than stopping at the first failure, so each failed check adds its own blocker
 * message in order. Only an empty blocker list gives PromotionReady. Warnings are reported
 * alongside and never change the decision.
 */
namespace ObleNor.Modules.ModelOperations.Domain;

public sealed class PromotionGateEvaluator
{
    public static PromotionGateResult Evaluate(ModelEvaluationSnapshot snapshot, PromotionGateThresholds thresholds)
    {
        var blockers = new List<string>();
        var warnings = new List<string>();
        // Any nonzero count blocks, negative values included.
        if (snapshot.OperationalIntegrityErrors != 0) blockers.Add("Operational integrity errors must be zero.");
        // Minimum checks are inclusive: a value equal to its threshold passes.
        if (snapshot.ShadowTradingDays < thresholds.MinimumShadowTradingDays) blockers.Add($"Shadow evidence requires at least {thresholds.MinimumShadowTradingDays} trading days.");
        if (snapshot.DistinctRegimes < thresholds.MinimumDistinctRegimes) blockers.Add($"At least {thresholds.MinimumDistinctRegimes} distinct market regimes are required.");
        // A utility of exactly zero also blocks.
        if (snapshot.NetExpectedUtility <= 0) blockers.Add("Net expected utility after costs must be positive.");
        if (!snapshot.CalibrationStable) blockers.Add("Calibration is not stable against the approved baseline.");
        // Maximum checks are inclusive too: a rate equal to the threshold passes.
        if (snapshot.FalseExitAnnualRate > thresholds.MaximumFalseExitAnnualRate) blockers.Add("False-exit annual rate exceeds the approved threshold.");
        if (snapshot.ReentryCaptureRate < thresholds.MinimumReentryCaptureRate) blockers.Add("Reentry capture rate is below the approved threshold.");
        if (snapshot.Pbo > thresholds.MaximumPbo) blockers.Add("Probability of backtest overfitting exceeds the approved threshold.");
        if (snapshot.Dsr < thresholds.MinimumDsr) blockers.Add("Deflated Sharpe Ratio is below the approved threshold.");
        if (!snapshot.PositiveUnderDoubleCost) blockers.Add("Expected utility is not positive under the 2x cost stress.");
        // This limit is fixed here rather than taken from the thresholds. With 300 shadow days and
        // a 252-day minimum, there is no blocker but this warning is still added.
        if (snapshot.ShadowTradingDays < 504) warnings.Add("Evidence is below the preferred 24-month horizon.");
        // The two true flags and the code string are constant, whatever the decision.
        return new(blockers.Count == 0 ? GateDecision.PromotionReady : GateDecision.EvidenceBlocked, blockers, warnings, true, true, "EVIDENCE_ONLY_NO_AUTO_PROMOTION");
    }
}
