/*
 * Ten feedback-cycle states in declaration order; Planned is the default, and reordering members
 * changes their underlying integers.
 */
namespace ObleNor.Modules.ModelOperations.FeedbackLoop;

public enum ModelFeedbackCycleState
{
    Planned,
    PredictionFrozen,
    OutcomesMaturing,
    Evaluated,
    ImprovementProposed,
    ChallengerPlanned,
    IndependentlyValidated,
    PromotionReviewPending,
    BusinessHold,
    Closed
}
