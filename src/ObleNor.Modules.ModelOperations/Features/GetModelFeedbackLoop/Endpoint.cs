/*
 * Serves an authenticated GET that projects each stage of the static ModelFeedbackPlan into a
 * response item, in the plan's own sequence, and returns them with a fixed policy label; no
 * request body is bound and nothing is changed.
 */
using FastEndpoints;
using ObleNor.Modules.ModelOperations.FeedbackLoop;

namespace ObleNor.Modules.ModelOperations.Features.GetModelFeedbackLoop;

public sealed class Endpoint : EndpointWithoutRequest<Response>
{
    public override void Configure()
    {
        Get("/model-operations/feedback-loop");
        // Callers outside these five roles are refused before HandleAsync runs.
        Roles("Quant", "Risk", "Compliance", "Operations", "Administrator");
        Summary(s =>
        {
            s.Summary = "Returns the governed continuous model feedback plan.";
            s.Description = "This endpoint exposes evaluation/proposal stages only. It cannot activate a model or submit an order.";
        });
    }

    public override Task HandleAsync(CancellationToken ct)
    {
        var stages = ModelFeedbackPlan.Stages
            .Select(x => new ModelFeedbackStageResponse(
                x.Order,
                x.StageCode,
                x.OperationCode,
                x.Name,
                x.AutomationBoundary,
                x.RequiredEvidence,
                x.HumanDecision,
                x.FailureAction))
            .ToArray();

        // The label is a constant and is not derived from the stages.
        return Send.OkAsync(new Response(
            "EVALUATION_AND_PROPOSAL_ONLY; NO_AUTOMATIC_MODEL_ACTIVATION; NO_AUTOMATIC_ORDER_SUBMISSION",
            stages), ct);
    }
}
