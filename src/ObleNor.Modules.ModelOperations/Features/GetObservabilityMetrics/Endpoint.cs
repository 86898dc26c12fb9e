/*
 * Read-only GET endpoint that returns the observability service's five metric groups together with
 * the time the response was built.
 */
using FastEndpoints;
using ObleNor.BuildingBlocks.Time;
using ObleNor.Modules.ModelOperations.Observability;

namespace ObleNor.Modules.ModelOperations.Features.GetObservabilityMetrics;

/// <summary>
/// Read-only snapshot of the last week's batch, data-quality, duplicate, reconciliation and drift
/// figures.
/// </summary>
public sealed class Endpoint(IObservabilityService observability, IClock clock) : EndpointWithoutRequest<Response>
{
    public override void Configure()
    {
        Get("/internal/v1/model-operations/observability");
        Roles("Quant", "Risk", "Compliance", "Operations", "Administrator");
    }

    public override async Task HandleAsync(CancellationToken ct)
    {
        var metrics = await observability.GetMetricsAsync(ct);
        // The timestamp comes from the clock at send time, not from the metrics, so it marks when
        // this snapshot was served.
        await Send.OkAsync(new Response(
            metrics.BatchSla,
            metrics.DataQuality,
            metrics.DuplicateDetection,
            metrics.Reconciliation,
            metrics.ModelDrift,
            clock.UtcNow.UtcDateTime), ct);
    }
}
