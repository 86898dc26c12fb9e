/*
 * Tracks one execution request through a fixed state machine that starts in Requested and advances
 * only through MoveTo. MoveTo checks the Allowed table, validates the reason and evidence, rejects
 * timestamps earlier than the last one, and then appends an audit transition. Succeeded and
 * Quarantined have no outgoing edges, so they are terminal, while Failed and BusinessHold can
 * return to Running.
 */
namespace ObleNor.Modules.ModelOperations.Domain;

public sealed class ModelOperationExecution
{
    private readonly List<ModelOperationExecutionTransition> _transitions = [];
    /// <summary>
    /// Maps each state to the states it may move to. Every target listed is also a key, so MoveTo's
    /// direct indexing never misses for any reachable state.
    /// </summary>
    private static readonly Dictionary<ModelOperationExecutionState, HashSet<ModelOperationExecutionState>> Allowed = new()
    {
        [ModelOperationExecutionState.Requested] = Set(
            ModelOperationExecutionState.Running,
            ModelOperationExecutionState.BusinessHold,
            ModelOperationExecutionState.Quarantined),
        [ModelOperationExecutionState.Running] = Set(
            ModelOperationExecutionState.Succeeded,
            ModelOperationExecutionState.BusinessHold,
            ModelOperationExecutionState.Failed,
            ModelOperationExecutionState.Quarantined),
        [ModelOperationExecutionState.BusinessHold] = Set(
            ModelOperationExecutionState.Running,
            ModelOperationExecutionState.Quarantined),
        [ModelOperationExecutionState.Failed] = Set(
            ModelOperationExecutionState.Running,
            ModelOperationExecutionState.Quarantined),
        [ModelOperationExecutionState.Succeeded] = [],
        [ModelOperationExecutionState.Quarantined] = []
    };

    public ModelOperationExecution(Guid requestId, string idempotencyKey, DateTimeOffset requestedAt)
    {
        if (requestId == Guid.Empty)
            throw new ArgumentException("Request ID is required.", nameof(requestId));
        ArgumentException.ThrowIfNullOrWhiteSpace(idempotencyKey);
        RequestId = requestId;
        IdempotencyKey = idempotencyKey;
        RequestedAt = requestedAt;
        // Seeds the monotonic clock so that the first transition cannot predate the request.
        LastOccurredAt = requestedAt;
    }

    public Guid RequestId { get; }
    public string IdempotencyKey { get; }
    public DateTimeOffset RequestedAt { get; }
    public DateTimeOffset LastOccurredAt { get; private set; }
    public ModelOperationExecutionState State { get; private set; } = ModelOperationExecutionState.Requested;
    public IReadOnlyList<ModelOperationExecutionTransition> Transitions => _transitions;

    public ModelOperationExecutionTransition MoveTo(
        ModelOperationExecutionState next,
        string reasonCode,
        string evidenceHash,
        DateTimeOffset occurredAt)
    {
        // The state check runs before the argument checks, so an illegal move is reported even
        // when the reason or evidence is blank. For example, Succeeded to Running throws because
        // Succeeded's set is empty.
        if (!Allowed[State].Contains(next))
            throw new InvalidOperationException($"Execution transition {State} -> {next} is not allowed.");
        ArgumentException.ThrowIfNullOrWhiteSpace(reasonCode);
        ArgumentException.ThrowIfNullOrWhiteSpace(evidenceHash);
        // Equal timestamps are allowed and only strictly earlier ones are rejected. Any failed
        // check leaves State and the history untouched.
        if (occurredAt < LastOccurredAt)
            throw new InvalidOperationException("Execution transition time cannot move backwards.");

        // The record captures the old State before it is overwritten below, so From shows where
        // the move started.
        var transition = new ModelOperationExecutionTransition(State, next, reasonCode, evidenceHash, occurredAt);
        _transitions.Add(transition);
        State = next;
        LastOccurredAt = occurredAt;
        return transition;
    }

    private static HashSet<ModelOperationExecutionState> Set(params ModelOperationExecutionState[] states)
        => [.. states];
}

/// <summary>
/// One audit entry, whose From and To record the edge taken.
/// </summary>
public sealed record ModelOperationExecutionTransition(
    ModelOperationExecutionState From,
    ModelOperationExecutionState To,
    string ReasonCode,
    string EvidenceHash,
    DateTimeOffset OccurredAt);
