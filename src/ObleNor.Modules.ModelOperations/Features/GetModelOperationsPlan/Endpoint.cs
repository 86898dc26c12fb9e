/*
 * Serves a GET that lists every entry of ModelOperationRegistry as an OperationItem, passing
 * cadence and automation mode through ToContractValue so the response carries contract values, and
 * wraps the items with three fixed status labels.
 */
using FastEndpoints;
using ObleNor.Modules.ModelOperations.Domain;

namespace ObleNor.Modules.ModelOperations.Features.GetModelOperationsPlan;

public sealed class Endpoint : EndpointWithoutRequest<Response>
{
    public override void Configure()
    {
        Get("/internal/v1/model-operations/plan");
        // Role names come from ModelOperationsRoles constants rather than literals.
        Roles(ModelOperationsRoles.LeadQuant, ModelOperationsRoles.Risk, ModelOperationsRoles.Operations, ModelOperationsRoles.Administrator);
        Tags("ModelOperations");
    }

    public override Task HandleAsync(CancellationToken ct)
    {
        var operations = ModelOperationRegistry.All
            .Select(x => new OperationItem(x.OperationCode, x.Name, ModelOperationContractValues.ToContractValue(x.Cadence), ModelOperationContractValues.ToContractValue(x.AutomationMode), x.Queue, x.PrimaryOwner, x.SecondaryOwner, x.RequiredEvidence, x.Output, x.Gate))
            .ToArray();
        // The three labels are constants and do not depend on the registry contents.
        return Send.OkAsync(new Response("RESEARCH_CANDIDATE_NOT_PRODUCTION", "AUTOMATIC_ORDER_AND_KIS_SUBMISSION_OFF", "EVALUATION_AND_PROPOSAL_ONLY_HUMAN_APPROVAL_REQUIRED", operations), ct);
    }
}
