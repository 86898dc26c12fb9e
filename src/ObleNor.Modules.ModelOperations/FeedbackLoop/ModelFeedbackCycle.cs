/*
 * Tracks one feedback cycle for a model version as a state machine that starts in Planned at
 * revision 1 and changes state only through MoveTo. MoveTo checks the requested move against a
 * fixed transition table, requires a reason, evidence hash and actor, and rejects times earlier
 * than the last recorded one. Each accepted move is appended to an ordered history, bumps the
 * revision and advances the last time. Entering Closed also stamps ClosedAt, and Closed has no
 * outgoing moves, so it is terminal.
 */
namespace ObleNor.Modules.ModelOperations.FeedbackLoop;

public sealed class ModelFeedbackCycle
{
    /// <summary>
    /// Every state except BusinessHold and Closed may move to BusinessHold, and a held cycle can
    /// only restart at Planned or close. A state with no entry here would make the indexer in
    /// MoveTo throw KeyNotFoundException.
    /// </summary>
    private static readonly Dictionary<ModelFeedbackCycleState, HashSet<ModelFeedbackCycleState>> Allowed = new()
    {
        [ModelFeedbackCycleState.Planned] = Set(ModelFeedbackCycleState.PredictionFrozen, ModelFeedbackCycleState.BusinessHold),
        [ModelFeedbackCycleState.PredictionFrozen] = Set(ModelFeedbackCycleState.OutcomesMaturing, ModelFeedbackCycleState.BusinessHold),
        [ModelFeedbackCycleState.OutcomesMaturing] = Set(ModelFeedbackCycleState.Evaluated, ModelFeedbackCycleState.BusinessHold),
        [ModelFeedbackCycleState.Evaluated] = Set(ModelFeedbackCycleState.ImprovementProposed, ModelFeedbackCycleState.Closed, ModelFeedbackCycleState.BusinessHold),
        [ModelFeedbackCycleState.ImprovementProposed] = Set(ModelFeedbackCycleState.ChallengerPlanned, ModelFeedbackCycleState.Closed, ModelFeedbackCycleState.BusinessHold),
        [ModelFeedbackCycleState.ChallengerPlanned] = Set(ModelFeedbackCycleState.IndependentlyValidated, ModelFeedbackCycleState.BusinessHold),
        [ModelFeedbackCycleState.IndependentlyValidated] = Set(ModelFeedbackCycleState.PromotionReviewPending, ModelFeedbackCycleState.Closed, ModelFeedbackCycleState.BusinessHold),
        [ModelFeedbackCycleState.PromotionReviewPending] = Set(ModelFeedbackCycleState.Closed, ModelFeedbackCycleState.BusinessHold),
        [ModelFeedbackCycleState.BusinessHold] = Set(ModelFeedbackCycleState.Planned, ModelFeedbackCycleState.Closed),
        [ModelFeedbackCycleState.Closed] = [],
    };

    /// <summary>
    /// Holds accepted transitions in the order they were applied; entries are only added, never
    /// removed.
    /// </summary>
    private readonly List<ModelFeedbackTransition> transitions = [];

    public ModelFeedbackCycle(Guid cycleId, string scopeKey, string baseModelVersion, DateTimeOffset startedAt)
    {
        if (cycleId == Guid.Empty) throw new ArgumentException("Cycle ID is required.", nameof(cycleId));
        if (string.IsNullOrWhiteSpace(scopeKey)) throw new ArgumentException("Scope key is required.", nameof(scopeKey));
        if (string.IsNullOrWhiteSpace(baseModelVersion)) throw new ArgumentException("Base model version is required.", nameof(baseModelVersion));

        CycleId = cycleId;
        ScopeKey = scopeKey;
        BaseModelVersion = baseModelVersion;
        StartedAt = startedAt;
        State = ModelFeedbackCycleState.Planned;
        // Revision rises by one per accepted transition, so it always equals the history count
        // plus one.
        Revision = 1;
        // Seeding this with the start time means the first transition cannot be dated before the
        // cycle began.
        LastOccurredAt = startedAt;
    }
    public Guid CycleId { get; }
    public string ScopeKey { get; }
    public string BaseModelVersion { get; }
    public DateTimeOffset StartedAt { get; }
    public ModelFeedbackCycleState State { get; private set; }
    public int Revision { get; private set; }
    public DateTimeOffset LastOccurredAt { get; private set; }
    public DateTimeOffset? ClosedAt { get; private set; }
    public IReadOnlyList<ModelFeedbackTransition> Transitions => transitions;

    public ModelFeedbackTransition MoveTo(ModelFeedbackCycleState next, string reasonCode, string evidenceHash, string actorId, DateTimeOffset occurredAt)
    {
        // All checks run before any field changes, so a rejected call leaves the cycle untouched;
        // for example, Planned to Evaluated throws here.
        if (!Allowed[State].Contains(next)) throw new InvalidOperationException($"Feedback cycle transition {State} -> {next} is not allowed.");
        if (string.IsNullOrWhiteSpace(reasonCode)) throw new ArgumentException("Reason code is required.", nameof(reasonCode));
        if (string.IsNullOrWhiteSpace(evidenceHash)) throw new ArgumentException("Evidence hash is required.", nameof(evidenceHash));
        if (string.IsNullOrWhiteSpace(actorId)) throw new ArgumentException("Actor ID is required.", nameof(actorId));
        // Equal timestamps pass, so several moves may share one instant.
        if (occurredAt < LastOccurredAt) throw new InvalidOperationException("Feedback transition time cannot move backwards.");

        var transition = new ModelFeedbackTransition(State, next, reasonCode, evidenceHash, actorId, occurredAt);
        transitions.Add(transition);
        State = next;
        Revision++;
        LastOccurredAt = occurredAt;
        // ClosedAt stays null until this point.
        if (next == ModelFeedbackCycleState.Closed) ClosedAt = occurredAt;
        return transition;
    }

    /// <summary>
    /// Builds a set from the listed states; repeated states collapse into one.
    /// </summary>
    private static HashSet<ModelFeedbackCycleState> Set(params ModelFeedbackCycleState[] states) => [.. states];
}
