/*
 * Computes the next reentry state from the current state and one ReentryInput snapshot, with no
 * shared state. Evaluate applies its rules in priority order, so hard impairment outranks expiry,
 * which outranks every other transition.
 */
namespace ObleNor.Modules.SignalEngine.Domain;

public sealed record ReentryInput(
    int SessionsSinceSell,
    int SessionsSinceLastStage,
    bool RisingSma50Reclaimed,
    bool Prior20SessionHighBroken,
    bool AdditionalAssetConfirmationPassed,
    bool HardImpairment,
    bool Expired,
    bool StageExecuted = false,
    bool HasRemainingStages = false);

public static class ReentryStateMachine
{
    public static ReentryState Evaluate(ReentryState current, ReentryInput input)
    {
        if (input.HardImpairment)
            return ReentryState.Closed;
        // Expiry does not override Open, so an expired flag on a finished reentry leaves it Open.
        if (input.Expired && current != ReentryState.Open)
            return ReentryState.Expired;
        if (current is ReentryState.Open or ReentryState.Expired or ReentryState.Closed)
            return current;
        if (current == ReentryState.Ready && input.StageExecuted)
            return ReentryState.Reentered;
        if (current == ReentryState.Reentered)
            return input.HasRemainingStages ? ReentryState.Watching : ReentryState.Open;
        // Both counts must reach 10: 12 sessions since the sell but 9 since the last stage yields
        // Watching.
        bool coolDownsPassed = input.SessionsSinceSell >= 10 && input.SessionsSinceLastStage >= 10;
        bool confirmationsPassed = input.RisingSma50Reclaimed && input.Prior20SessionHighBroken && input.AdditionalAssetConfirmationPassed;
        return coolDownsPassed && confirmationsPassed ? ReentryState.Ready : ReentryState.Watching;
    }
}
