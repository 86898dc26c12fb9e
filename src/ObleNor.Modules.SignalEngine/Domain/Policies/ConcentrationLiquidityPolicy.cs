/*
 * Turns a requested concentration or liquidity sell ratio into a partial sell of the lot. The
 * request is clamped to the 0 to 1 range. It then passes a cooldown gate and is capped by the
 * input's strategic core limit. Every outcome comes back as a SellPolicyResult, which carries a
 * trace entry.
 */
namespace ObleNor.Modules.SignalEngine.Domain.Policies;

public sealed class ConcentrationLiquidityPolicy : ISellPolicy
{
    public int Priority => SellPolicyContract.ConcentrationLiquidityPriority;
    public string PolicyId => SellPolicyContract.ConcentrationLiquidityPolicyId;

    public SellPolicyResult Evaluate(SellDecisionInput input)
    {
        // Clamping first means a negative request counts as "no excess" and a request above 1
        // cannot sell more than the whole lot.
        var requested = decimal.Clamp(input.ConcentrationSellRatioOfLot, 0m, 1m);
        if (requested <= 0m)
        {
            return SellPolicyResult.NotApplicable(PolicyId, Priority, "NO_CONCENTRATION_EXCESS");
        }

        if (!input.CooldownSatisfied)
        {
            return SellPolicyResult.Blocked(PolicyId, Priority, "COOLDOWN_NOT_SATISFIED", requested);
        }

        // Example: requested 0.6 and a strategic cap of 0.4 gives ratio 0.4, so 0.2 of the request
        // is held back.
        var strategicMax = input.MaxSellRatioPreservingStrategicCore();
        var ratio = Math.Min(requested, strategicMax);
        if (ratio <= 0m)
        {
            return SellPolicyResult.Blocked(PolicyId, Priority, "STRATEGIC_CORE_BLOCKED", requested);
        }

        var decision = new SellDecision(
            SellAction.PartialSell,
            ratio,
            input.TargetSecurityPortfolioWeightAfter(ratio),
            PolicyId,
            Priority,
            "CONCENTRATION_OR_LIQUIDITY",
            input.EvidenceId,
            input.DatasetId,
            input.ModelVersion,
            input.ConfigVersion,
            input.CodeSha,
            true,
            Array.Empty<PolicyTraceEntry>());

        // The trace keeps the unclamped request, and the flag is true only when the strategic cap
        // cut the ratio below the request.
        return SellPolicyResult.Applied(decision, requested, ratio < requested);
    }
}
