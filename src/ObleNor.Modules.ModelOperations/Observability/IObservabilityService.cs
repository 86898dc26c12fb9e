/*
 * Contract that asynchronously returns an ObservabilityMetricsDto, taking a cancellation token.
 */
namespace ObleNor.Modules.ModelOperations.Observability;

public interface IObservabilityService
{
    Task<ObservabilityMetricsDto> GetMetricsAsync(CancellationToken cancellationToken);
}
