/*
 * Exposes a research-only HTTP POST that runs a sell-policy evaluation on caller-supplied inputs.
 * The handler copies each request field in order into a SellDecisionInput, passes it to the
 * injected SellPolicyChain, and maps the chain's result into the response. The only state is the
 * chain instance; no other data is held between requests.
 */
using FastEndpoints;
using ObleNor.Modules.SignalEngine.Domain;

namespace ObleNor.Modules.SignalEngine.Features.EvaluateResearchSellPolicy;

public sealed record Request(
    Guid PositionLotId,
    Guid CycleId,
    string EvidenceId,
    string DatasetId,
    string ModelVersion,
    string ConfigVersion,
    string CodeSha,
    DateTimeOffset AsOf,
    DateTimeOffset PublishedAtCutoff,
    decimal CurrentSecurityPortfolioWeight,
    decimal CurrentLotPortfolioWeight,
    decimal StrategicCoreFloorWeight,
    bool HardImpairmentApproved,
    bool CapitalFloorBreached,
    decimal SurvivalSellRatioOfLot,
    decimal GapBelowFloorAtr,
    int ConsecutiveCloseBreaches,
    bool CooldownSatisfied,
    decimal ConcentrationSellRatioOfLot,
    decimal OpportunityEdgeLowerBound,
    decimal OpportunitySellRatioOfLot);

public sealed record Response(
    string Action,
    decimal SellRatioOfLot,
    decimal TargetSecurityPortfolioWeightAfter,
    string PolicyId,
    string ReasonCode,
    string DecisionContractVersion,
    int PolicyTraceSchemaVersion,
    bool ReentryEligible,
    IReadOnlyList<PolicyTraceEntry> PolicyTrace,
    string EvidenceStatus);

/// <summary>
/// FastEndpoints binds the JSON body to Request and serializes Response back.
/// </summary>
public sealed class Endpoint : Endpoint<Request, Response>
{
    private readonly SellPolicyChain _policyChain;

    public Endpoint(SellPolicyChain policyChain)
    {
        _policyChain = policyChain;
    }

    public override void Configure()
    {
        Post("/internal/v1/research/sell-policy/evaluate");
        // Only callers holding the Quant or System role may call this route.
        Roles("Quant", "System");
        Tags("ResearchOnly");
    }

    public override async Task HandleAsync(Request req, CancellationToken ct)
    {
        var result = _policyChain.Evaluate(new SellDecisionInput(
            req.PositionLotId,
            req.CycleId,
            req.EvidenceId,
            req.DatasetId,
            req.ModelVersion,
            req.ConfigVersion,
            req.CodeSha,
            req.AsOf,
            req.PublishedAtCutoff,
            req.CurrentSecurityPortfolioWeight,
            req.CurrentLotPortfolioWeight,
            req.StrategicCoreFloorWeight,
            req.HardImpairmentApproved,
            req.CapitalFloorBreached,
            req.SurvivalSellRatioOfLot,
            req.GapBelowFloorAtr,
            req.ConsecutiveCloseBreaches,
            req.CooldownSatisfied,
            req.ConcentrationSellRatioOfLot,
            req.OpportunityEdgeLowerBound,
            req.OpportunitySellRatioOfLot));

        // The two version fields come from SellPolicyContract constants rather than the evaluation
        // result, and EvidenceStatus is a fixed label, so every response is marked as a research
        // candidate whatever action the chain returns.
        await Send.OkAsync(new Response(
            result.Action.ToString(),
            result.SellRatioOfLot,
            result.TargetSecurityPortfolioWeightAfter,
            result.PolicyId,
            result.ReasonCode,
            SellPolicyContract.DecisionContractVersion,
            SellPolicyContract.PolicyTraceSchemaVersion,
            result.ReentryEligible,
            result.PolicyTrace,
            "RESEARCH_CANDIDATE_NOT_PRODUCTION"), ct);
    }
}
