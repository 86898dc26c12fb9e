/*
 * Defines a fixed, ordered nine-stage model feedback plan as static data. The stages run from
 * freezing predictions through maturity, scoring, diagnosis, hypothesis, challenger, validation
 * and review, and end at manual activation. Each stage lists its operation codes, automation
 * boundary, required evidence, human decision and failure action. The list is built once and
 * exposed read-only. Nothing here checks or enforces the order or the boundaries.
 */
namespace ObleNor.Modules.ModelOperations.FeedbackLoop;

/// <summary>
/// One row of the plan. Order is 1-based and equals the row's index in Stages plus one.
/// OperationCode may hold several codes joined by slashes, or MANUAL_ONLY, so it is not always a
/// single identifier.
/// </summary>
public sealed record ModelFeedbackStage(
    int Order,
    string StageCode,
    string OperationCode,
    string Name,
    string AutomationBoundary,
    string RequiredEvidence,
    string HumanDecision,
    string FailureAction);

/// <summary>
/// Static holder, so the plan has no per-instance state and is shared by every caller.
/// </summary>
public static class ModelFeedbackPlan
{
    /// <summary>
    /// Summary of the per-stage limits. Its first clause equals stage 7's AutomationBoundary. Stage
    /// 9 is the only stage that is AUTOMATION_FORBIDDEN, and its failure action is
    /// KEEP_CURRENT_CHAMPION.
    /// </summary>
    public const string Boundary =
        "EVALUATION_AND_PROPOSAL_ONLY; NO_AUTOMATIC_MODEL_ACTIVATION; NO_AUTOMATIC_ORDER_SUBMISSION";

    /// <summary>
    /// Collection expression assigned once when the type initializes, so every get returns the same
    /// list instance. Stages 1–4 are EVALUATION_ONLY, with no human decision and BUSINESS_HOLD on
    /// failure. From stage 5 onward each stage names a human decision, so human approval gates
    /// begin at HYPOTHESIS.
    /// </summary>
    public static IReadOnlyList<ModelFeedbackStage> Stages { get; } =
    [
        new(
            1,
            "FREEZE",
            "J31",
            "PredictionFreezeRun",
            "EVALUATION_ONLY",
            "PIT cutoff, Dataset/Model/Config/Code SHA",
            "None",
            "BUSINESS_HOLD"),
        new(
            2,
            "MATURE",
            "J32",
            "OutcomeMaturitySweep",
            "EVALUATION_ONLY",
            "1/5/20/63/126/252 trading-session windows",
            "None",
            "BUSINESS_HOLD"),
        new(
            3,
            "SCORE",
            "J10/J11",
            "OutcomeEvaluationAndScorecard",
            "EVALUATION_ONLY",
            "versioned outcomes, metric definition and cohort",
            "None",
            "BUSINESS_HOLD"),
        new(
            4,
            "DIAGNOSE",
            "J17/J33/J34",
            "DriftAttributionCalibrationReview",
            "EVALUATION_ONLY",
            "drift, false-exit, gain-capture, reentry and calibration",
            "None",
            "BUSINESS_HOLD"),
        new(
            5,
            "HYPOTHESIS",
            "J35",
            "ImprovementHypothesisBuild",
            "PROPOSAL_ONLY",
            "supporting and counter evidence, falsification test",
            "Quant/Risk review",
            "CLOSE_OR_HOLD"),
        new(
            6,
            "CHALLENGER",
            "J36",
            "ChallengerExperimentPlan",
            "PROPOSAL_ONLY",
            "frozen registry, OOS plan, cost stress and stop criteria",
            "Independent validation approval",
            "CLOSE_OR_HOLD"),
        new(
            7,
            "VALIDATE",
            "J19/J20/J37",
            "FrozenOosAndIndependentValidation",
            "EVALUATION_AND_PROPOSAL_ONLY",
            "reproducibility, PBO, DSR, stability, double-cost",
            "Independent validator decision",
            "REJECT_OR_HOLD"),
        new(
            8,
            "REVIEW",
            "J22",
            "PromotionEvidenceReviewBuild",
            "PROPOSAL_ONLY",
            "complete gate pack, rollback and operational evidence",
            "Maker-checker investment/risk/compliance approval",
            "REJECT_OR_EXPIRE"),
        new(
            9,
            "ACTIVATE",
            "MANUAL_ONLY",
            "ControlledModelActivation",
            "AUTOMATION_FORBIDDEN",
            "approved effective_at, capability gate and rollback",
            "Separate human change approval",
            "KEEP_CURRENT_CHAMPION")
    ];
}
