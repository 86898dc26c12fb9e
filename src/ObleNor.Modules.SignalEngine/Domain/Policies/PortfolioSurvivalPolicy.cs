/*
 * Sells part or all of the lot when the capital floor is breached. It uses the input's survival
 * ratio, clamped to 0 to 1, and does not apply the strategic core cap.
 */
namespace ObleNor.Modules.SignalEngine.Domain.Policies;

public sealed class PortfolioSurvivalPolicy : ISellPolicy
{
    public int Priority => SellPolicyContract.PortfolioSurvivalPriority;
    public string PolicyId => SellPolicyContract.PortfolioSurvivalPolicyId;

    public SellPolicyResult Evaluate(SellDecisionInput input)
    {
        if (!input.CapitalFloorBreached)
        {
            return SellPolicyResult.NotApplicable(PolicyId, Priority, "CAPITAL_FLOOR_NOT_BREACHED");
        }

        // Example: 1.3 becomes 1 and leads to a full sell, while -0.2 becomes 0 and is blocked
        // further down.
        var ratio = decimal.Clamp(input.SurvivalSellRatioOfLot, 0m, 1m);
        // Cooldown is checked before the zero ratio check, so a zero ratio during cooldown is
        // reported as COOLDOWN_NOT_SATISFIED.
        if (!input.CooldownSatisfied)
        {
            return SellPolicyResult.Blocked(PolicyId, Priority, "COOLDOWN_NOT_SATISFIED", ratio);
        }
        if (ratio <= 0m)
        {
            return SellPolicyResult.Blocked(PolicyId, Priority, "SURVIVAL_RATIO_NOT_POSITIVE", ratio);
        }

        // After clamping, only a ratio of exactly 1 becomes FullSell; anything in (0, 1) is a
        // partial sell.
        var action = ratio >= 1m ? SellAction.FullSell : SellAction.PartialSell;
        var decision = new SellDecision(
            action,
            ratio,
            input.TargetSecurityPortfolioWeightAfter(ratio),
            PolicyId,
            Priority,
            "PORTFOLIO_SURVIVAL",
            input.EvidenceId,
            input.DatasetId,
            input.ModelVersion,
            input.ConfigVersion,
            input.CodeSha,
            true,
            Array.Empty<PolicyTraceEntry>());

        // The clamp flag is always false here, because no strategic core cap is involved.
        return SellPolicyResult.Applied(decision, ratio, false);
    }
}
