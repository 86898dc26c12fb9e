/*
 * Sells a fixed share of the lot when the gap below the floor, measured in ATR, reaches the
 * contract threshold. The same cooldown and strategic core checks as the other partial sell
 * policies still apply.
 */
namespace ObleNor.Modules.SignalEngine.Domain.Policies;

public sealed class GapFloorBreachPolicy : ISellPolicy
{
    public int Priority => SellPolicyContract.GapFloorBreachPriority;
    public string PolicyId => SellPolicyContract.GapFloorBreachPolicyId;

    public SellPolicyResult Evaluate(SellDecisionInput input)
    {
        // A gap exactly equal to the threshold is applicable, because only values strictly below
        // it are rejected.
        if (input.GapBelowFloorAtr < SellPolicyContract.GapFloorAtrThreshold)
        {
            return SellPolicyResult.NotApplicable(PolicyId, Priority, "GAP_BELOW_1_5_ATR");
        }

        if (!input.CooldownSatisfied)
        {
            return SellPolicyResult.Blocked(PolicyId, Priority, "COOLDOWN_NOT_SATISFIED", SellPolicyContract.GapFloorSellRatioOfLot);
        }

        var strategicMax = input.MaxSellRatioPreservingStrategicCore();
        // The contract ratio is the request; the strategic cap can only lower it, never raise it.
        var ratio = Math.Min(SellPolicyContract.GapFloorSellRatioOfLot, strategicMax);
        if (ratio <= 0m)
        {
            return SellPolicyResult.Blocked(PolicyId, Priority, "STRATEGIC_CORE_BLOCKED", SellPolicyContract.GapFloorSellRatioOfLot);
        }

        // The flag compares the capped ratio with the contract ratio, so it is true only when the
        // strategic core limit bit.
        return SellPolicyResult.Applied(Create(input, ratio, "GAP_FLOOR_BREACH"), SellPolicyContract.GapFloorSellRatioOfLot, ratio < SellPolicyContract.GapFloorSellRatioOfLot);
    }

    /// <summary>
    /// Every decision built here is a PartialSell that stays eligible for re-entry.
    /// </summary>
    private SellDecision Create(SellDecisionInput input, decimal ratio, string reason)
        => new(SellAction.PartialSell, ratio, input.TargetSecurityPortfolioWeightAfter(ratio), PolicyId, Priority, reason,
            input.EvidenceId, input.DatasetId, input.ModelVersion, input.ConfigVersion, input.CodeSha,
            true, Array.Empty<PolicyTraceEntry>());
}
