
/*
 * Carries the outcome of a sell-policy evaluation, together with the provenance identifiers copied
 * from its input and the trace of the policies checked.
 */
namespace ObleNor.Modules.SignalEngine.Domain;

public sealed record SellDecision(
    SellAction Action,
    decimal SellRatioOfLot,
    decimal TargetSecurityPortfolioWeightAfter,
    string PolicyId,
    int Priority,
    string ReasonCode,
    string EvidenceId,
    string DatasetId,
    string ModelVersion,
    string ConfigVersion,
    string CodeSha,
    bool ReentryEligible,
    IReadOnlyList<PolicyTraceEntry> PolicyTrace)
{
    /// <summary>
    /// Builds the no-sell result: nothing is sold, the security weight stays at its current value,
    /// priority is 0, and reentry is marked ineligible.
    /// </summary>
    public static SellDecision Hold(SellDecisionInput input, IReadOnlyList<PolicyTraceEntry> trace) =>
        new(
            SellAction.Hold,
            0m,
            input.CurrentSecurityPortfolioWeight,
            "ALG-HOLD-001",
            0,
            "NO_SELL_CONDITION",
            input.EvidenceId,
            input.DatasetId,
            input.ModelVersion,
            input.ConfigVersion,
            input.CodeSha,
            false,
            trace);
}
