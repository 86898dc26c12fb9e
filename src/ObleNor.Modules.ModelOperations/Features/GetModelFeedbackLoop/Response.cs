/*
 * Response shape for the model feedback loop: a boundary text and its stages, each with its order,
 * codes, required evidence and human decision.
 */
namespace ObleNor.Modules.ModelOperations.Features.GetModelFeedbackLoop;

public sealed record Response(string Boundary, IReadOnlyList<ModelFeedbackStageResponse> Stages);

public sealed record ModelFeedbackStageResponse(
    int Order,
    string StageCode,
    string OperationCode,
    string Name,
    string AutomationBoundary,
    string RequiredEvidence,
    string HumanDecision,
    string FailureAction);
