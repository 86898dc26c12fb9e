/*
 * Two HTTP endpoints for shadow runs. The POST endpoint passes the request and a fresh Guid to
 * InitiateShadowRunHandler and answers 202 with the handler's response. The GET endpoint loads a
 * model's latest run and maps it to a response, filling metrics and validation gates only when the
 * run's status is EvaluationComplete.
 */
using FastEndpoints;
using ObleNor.BuildingBlocks.Time;
using ObleNor.Host.Features.ShadowRun;
using ObleNor.Modules.ModelOperations.ShadowRun;

namespace ObleNor.Host.Endpoints;

/// <summary>
/// POST /api/shadow-runs — queue a shadow run of a model over a window.
/// </summary>
public sealed class InitiateShadowRunEndpoint(InitiateShadowRunHandler handler)
    : Endpoint<InitiateShadowRunRequest, InitiateShadowRunResponse>
{
    public override void Configure()
    {
        Post("/api/shadow-runs");
        Roles("Quant", "Administrator");
    }

    public override async Task HandleAsync(InitiateShadowRunRequest req, CancellationToken ct)
    {
        // Each call gets a new Guid, so two identical requests still reach the handler with
        // different ids. The 202 status says the request was accepted, not that the run has
        // finished.
        var response = await handler.HandleAsync(req, Guid.NewGuid(), ct);
        await Send.ResponseAsync(response, 202, ct);
    }
}

/// <summary>
/// GET /api/shadow-runs/latest?modelId= — the latest shadow run of a model.
/// </summary>
public sealed class GetLatestShadowRunEndpoint(ShadowRunQueries queries, IClock clock)
    : EndpointWithoutRequest<GetShadowRunResponse>
{
    public override void Configure()
    {
        Get("/api/shadow-runs/latest");
        Roles("Quant", "Risk", "Operations", "Administrator");
    }

    public override async Task HandleAsync(CancellationToken ct)
    {
        // modelId is read from the query string. The current clock time is passed to the query
        // along with it.
        var run = await queries.GetLatestShadowRunAsync(Query<Guid>("modelId"), clock.UtcNow, ct);
        if (run is null)
        {
            await Send.NotFoundAsync(ct);
            return;
        }

        // A Failed run is stored with zeroed metrics and all-false gates. Checking the status here
        // sends those as null rather than as real figures. ErrorMessage is sent whatever the
        // status.
        var complete = run.Status == ShadowRunStatus.EvaluationComplete;
        var m = run.Metrics;
        var g = run.ValidationGates;
        await Send.OkAsync(new GetShadowRunResponse(
            run.RunId,
            run.ModelId,
            run.Status.ToString(),
            run.CreatedAt,
            run.CompletedAt,
            complete ? new ShadowRunMetricsDto(m.TotalReturn, m.SharpeRatio, m.CalmarRatio, m.MaximumDrawdown, m.WinRate, m.ProbOfBacktestOverfit, m.DailySharePercentile, m.TradingDays) : null,
            complete ? new ValidationGatesDto(g.PboUnder20, g.DsrAbove95, g.CostTwoXPositive, g.AllGatesPassed) : null,
            run.ErrorMessage), ct);
    }
}
