/*
 * Fully sells the lot once a hard impairment is approved. It skips the cooldown and strategic core
 * checks that the partial sell policies apply.
 */
namespace ObleNor.Modules.SignalEngine.Domain.Policies;

public sealed class HardImpairmentPolicy : ISellPolicy
{
    public int Priority => SellPolicyContract.HardImpairmentPriority;
    public string PolicyId => SellPolicyContract.HardImpairmentPolicyId;

    public SellPolicyResult Evaluate(SellDecisionInput input)
    {
        // Approval is the only gate, so an approved impairment is never blocked.
        if (!input.HardImpairmentApproved)
        {
            return SellPolicyResult.NotApplicable(PolicyId, Priority, "HARD_IMPAIRMENT_NOT_APPROVED");
        }

        // Re-entry eligibility is false here, unlike the partial sell policies. The clamp flag is
        // also false, since no strategic cap is applied.
        var decision = Create(input, SellPolicyContract.HardImpairmentSellRatioOfLot, SellAction.FullSell, "HARD_IMPAIRMENT", false);
        return SellPolicyResult.Applied(decision, SellPolicyContract.HardImpairmentSellRatioOfLot, false);
    }

    /// <summary>
    /// Takes the action and the re-entry flag as parameters, where the other policies fix them
    /// inside the constructor call.
    /// </summary>
    private SellDecision Create(SellDecisionInput input, decimal ratio, SellAction action, string reason, bool reentryEligible)
        => new(action, ratio, input.TargetSecurityPortfolioWeightAfter(ratio), PolicyId, Priority, reason,
            input.EvidenceId, input.DatasetId, input.ModelVersion, input.ConfigVersion, input.CodeSha,
            reentryEligible, Array.Empty<PolicyTraceEntry>());
}
