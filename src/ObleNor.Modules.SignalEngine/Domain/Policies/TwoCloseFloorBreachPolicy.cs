/*
 * Sells a fixed share of the lot once the count of consecutive closes below the floor reaches the
 * contract breach count. Cooldown and the strategic core cap are checked in that order before the
 * decision is built.
 */
namespace ObleNor.Modules.SignalEngine.Domain.Policies;

public sealed class TwoCloseFloorBreachPolicy : ISellPolicy
{
    public int Priority => SellPolicyContract.TwoCloseFloorBreachPriority;
    public string PolicyId => SellPolicyContract.TwoCloseFloorBreachPolicyId;

    public SellPolicyResult Evaluate(SellDecisionInput input)
    {
        // A count above the contract count still qualifies; only counts below it are not
        // applicable.
        if (input.ConsecutiveCloseBreaches < SellPolicyContract.TwoCloseBreachCount)
        {
            return SellPolicyResult.NotApplicable(PolicyId, Priority, "TWO_CLOSE_NOT_CONFIRMED");
        }

        if (!input.CooldownSatisfied)
        {
            return SellPolicyResult.Blocked(PolicyId, Priority, "COOLDOWN_NOT_SATISFIED", SellPolicyContract.TwoCloseSellRatioOfLot);
        }

        var strategicMax = input.MaxSellRatioPreservingStrategicCore();
        // Example: a contract ratio of 0.5 with a cap of 0.3 gives a 0.3 partial sell, and the
        // clamp flag is set.
        var ratio = Math.Min(SellPolicyContract.TwoCloseSellRatioOfLot, strategicMax);
        if (ratio <= 0m)
        {
            return SellPolicyResult.Blocked(PolicyId, Priority, "STRATEGIC_CORE_BLOCKED", SellPolicyContract.TwoCloseSellRatioOfLot);
        }

        var decision = new SellDecision(
            SellAction.PartialSell,
            ratio,
            input.TargetSecurityPortfolioWeightAfter(ratio),
            PolicyId,
            Priority,
            "TWO_CLOSE_FLOOR_BREACH",
            input.EvidenceId,
            input.DatasetId,
            input.ModelVersion,
            input.ConfigVersion,
            input.CodeSha,
            true,
            Array.Empty<PolicyTraceEntry>());

        // The trace records the contract ratio as the request, so the request and applied values
        // differ exactly when the cap cut the ratio.
        return SellPolicyResult.Applied(decision, SellPolicyContract.TwoCloseSellRatioOfLot, ratio < SellPolicyContract.TwoCloseSellRatioOfLot);
    }
}
