/*
 * Immutable record of one feedback-cycle state change, with its reason, evidence hash, actor and
 * time.
 */
namespace ObleNor.Modules.ModelOperations.FeedbackLoop;

public sealed record ModelFeedbackTransition(ModelFeedbackCycleState From, ModelFeedbackCycleState To, string ReasonCode, string EvidenceHash, string ActorId, DateTimeOffset OccurredAt);
