/*
 * Proposes a partial sell to free capital for a better opportunity, but only when the lower bound
 * of the opportunity edge is positive. The requested ratio is forced into the contract's minimum
 * to maximum band. It then goes through the cooldown and strategic core gates before a decision is
 * built.
 */
namespace ObleNor.Modules.SignalEngine.Domain.Policies;

public sealed class OpportunityCostPolicy : ISellPolicy
{
    public int Priority => SellPolicyContract.OpportunityCostPriority;
    public string PolicyId => SellPolicyContract.OpportunityCostPolicyId;

    public SellPolicyResult Evaluate(SellDecisionInput input)
    {
        // A lower bound of exactly zero counts as no edge.
        if (input.OpportunityEdgeLowerBound <= 0m)
        {
            return SellPolicyResult.NotApplicable(PolicyId, Priority, "EDGE_LOWER_BOUND_NOT_POSITIVE");
        }

        // This has to run before the clamp: without it, a zero or negative ratio would be lifted
        // to the contract minimum and turn into a real sale. This Blocked result records a
        // requested ratio of 0.
        if (input.OpportunitySellRatioOfLot <= 0m)
        {
            return SellPolicyResult.Blocked(PolicyId, Priority, "OPPORTUNITY_RATIO_NOT_POSITIVE");
        }

        // The band is applied before the cooldown check, so a blocked trace shows the ratio that
        // would have been requested.
        var requested = decimal.Clamp(input.OpportunitySellRatioOfLot, SellPolicyContract.OpportunityMinimumSellRatioOfLot, SellPolicyContract.OpportunityMaximumSellRatioOfLot);
        if (!input.CooldownSatisfied)
        {
            return SellPolicyResult.Blocked(PolicyId, Priority, "COOLDOWN_NOT_SATISFIED", requested);
        }

        var strategicMax = input.MaxSellRatioPreservingStrategicCore();
        // The strategic cap can push the ratio below the contract minimum; the minimum is only
        // enforced on the request itself.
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
            "OPPORTUNITY_REPLACEMENT",
            input.EvidenceId,
            input.DatasetId,
            input.ModelVersion,
            input.ConfigVersion,
            input.CodeSha,
            true,
            Array.Empty<PolicyTraceEntry>());

        // The clamp flag reflects only the strategic cap; the band clamp is not recorded as a
        // clamp.
        return SellPolicyResult.Applied(decision, requested, ratio < requested);
    }
}
