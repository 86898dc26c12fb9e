/*
 * Describes how one sell policy evaluation turned out: a trace entry, plus a decision when the
 * policy applied. The factory methods fix the disposition and which ratios are recorded, so every
 * policy fills traces the same way.
 */
namespace ObleNor.Modules.SignalEngine.Domain;

/// <summary>
/// The requested and applied ratios are fractions of the lot; the applied value is non-zero only
/// for Applied entries.
/// </summary>
public sealed record PolicyTraceEntry(
    string PolicyId,
    int Priority,
    PolicyDisposition Disposition,
    string ReasonCode,
    decimal RequestedSellRatioOfLot,
    decimal AppliedSellRatioOfLot,
    bool StrategicCoreClampApplied);

/// <summary>
/// Decision is null for NotApplicable and Blocked results and set only by Applied.
/// </summary>
public sealed record SellPolicyResult(
    PolicyTraceEntry Trace,
    SellDecision? Decision)
{
    /// <summary>
    /// Both ratios are 0 and the clamp flag is false, since no request was made.
    /// </summary>
    public static SellPolicyResult NotApplicable(
        string policyId,
        int priority,
        string reasonCode) =>
        new(
            new PolicyTraceEntry(policyId, priority, PolicyDisposition.NotApplicable, reasonCode, 0m, 0m, false),
            null);

    /// <summary>
    /// The requested ratio is kept so the trace shows what cooldown or the strategic core refused;
    /// the applied ratio stays 0. Callers that omit the ratio record 0.
    /// </summary>
    public static SellPolicyResult Blocked(
        string policyId,
        int priority,
        string reasonCode,
        decimal requestedSellRatioOfLot = 0m) =>
        new(
            new PolicyTraceEntry(policyId, priority, PolicyDisposition.Blocked, reasonCode, requestedSellRatioOfLot, 0m, false),
            null);

    /// <summary>
    /// The policy id, priority, reason and applied ratio are read from the decision itself, so the
    /// trace always matches the decision it wraps.
    /// </summary>
    public static SellPolicyResult Applied(
        SellDecision decision,
        decimal requestedSellRatioOfLot,
        bool strategicCoreClampApplied) =>
        new(
            new PolicyTraceEntry(
                decision.PolicyId,
                decision.Priority,
                PolicyDisposition.Applied,
                decision.ReasonCode,
                requestedSellRatioOfLot,
                decision.SellRatioOfLot,
                strategicCoreClampApplied),
            decision);
}
