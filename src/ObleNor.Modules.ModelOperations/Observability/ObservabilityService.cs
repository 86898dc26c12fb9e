/*
 * Builds the observability metrics snapshot from five MetricsSql queries and maps each nullable
 * tuple result into its own section of ObservabilityMetricsDto. A query that returns no value
 * leaves only its section null, so callers must handle each section being absent on its own.
 * StubObservabilityService implements the same interface but returns fixed values with every
 * section filled, using the clock only for the duplicate-detection timestamp.
 */
using ObleNor.BuildingBlocks.Observability;

namespace ObleNor.Modules.ModelOperations.Observability;

public sealed class ObservabilityService : IObservabilityService
{
    private readonly MetricsSql _metricsSql;

    public ObservabilityService(MetricsSql metricsSql)
    {
        _metricsSql = metricsSql;
    }

    public async Task<ObservabilityMetricsDto> GetMetricsAsync(CancellationToken cancellationToken)
    {
        // The queries are awaited one after another with the same token; if any of them throws or
        // is cancelled, the rest are not run and no DTO is built.
        var batchSla = await _metricsSql.GetBatchSlaAsync(cancellationToken);
        var dataQuality = await _metricsSql.GetDataQualityQuarantineAsync(cancellationToken);
        var duplicateDetection = await _metricsSql.GetDuplicateDetectionAsync(cancellationToken);
        var reconciliation = await _metricsSql.GetReconciliationBreaksAsync(cancellationToken);
        var driftMetrics = await _metricsSql.GetModelDriftAsync(cancellationToken);

        // RetryRate is (Item1 − Item2) / Item1 and falls back to 0.0 when Item1 is zero or
        // negative, so Item1 = 10 and Item2 = 8 gives 0.2. DegradationFlag is true only when drift
        // Item2 is below Item1, so 0.9 against 1.2 gives true, while equal values give false.
        // QueueDepth, AgeMinutes and CompletenessPercentage are constants rather than query
        // results.
        return new ObservabilityMetricsDto
        {
            BatchSla = batchSla.HasValue ? new BatchSlaMetrics
            {
                QueueDepth = 0,
                AverageCompletionTimeSeconds = batchSla.Value.Item3.TotalSeconds,
                RetryRate = batchSla.Value.Item1 > 0 ? (double)(batchSla.Value.Item1 - batchSla.Value.Item2) / batchSla.Value.Item1 : 0.0
            } : null,
            DataQuality = dataQuality.HasValue ? new DataQualityMetrics
            {
                QuarantineCount = dataQuality.Value.Item2,
                AgeMinutes = 0,
                TopFailureReasons = dataQuality.Value.Item3
            } : null,
            DuplicateDetection = duplicateDetection.HasValue ? new DuplicateDetectionMetrics
            {
                ConstraintViolationCount = duplicateDetection.Value.Item1,
                LastDetected = duplicateDetection.Value.Item3
            } : null,
            Reconciliation = reconciliation.HasValue ? new ReconciliationMetrics
            {
                CompletenessPercentage = 100.0,
                AuditRecordsCount = reconciliation.Value.Item1
            } : null,
            ModelDrift = driftMetrics.HasValue ? new ModelDriftMetrics
            {
                OosPerformanceValue = (double)driftMetrics.Value.Item2,
                BaselineComparison = (double)driftMetrics.Value.Item1,
                DegradationFlag = driftMetrics.Value.Item2 < driftMetrics.Value.Item1
            } : null
        };
    }
}

public sealed class StubObservabilityService : IObservabilityService
{
    private readonly ObleNor.BuildingBlocks.Time.IClock _clock;

    public StubObservabilityService(ObleNor.BuildingBlocks.Time.IClock clock)
    {
        _clock = clock;
    }

    /// <summary>
    /// Every section is filled with zero, empty or 100.0 values, and only LastDetected varies, read
    /// from the clock's UtcNow. The 10 ms delay observes the token, so a cancelled token makes the
    /// call throw instead of returning.
    /// </summary>
    public async Task<ObservabilityMetricsDto> GetMetricsAsync(CancellationToken cancellationToken)
    {
        await Task.Delay(10, cancellationToken);
        return new ObservabilityMetricsDto
        {
            BatchSla = new BatchSlaMetrics
            {
                QueueDepth = 0,
                AverageCompletionTimeSeconds = 0.0,
                RetryRate = 0.0
            },
            DataQuality = new DataQualityMetrics
            {
                QuarantineCount = 0,
                AgeMinutes = 0,
                TopFailureReasons = new List<string>()
            },
            DuplicateDetection = new DuplicateDetectionMetrics
            {
                ConstraintViolationCount = 0,
                LastDetected = _clock.UtcNow.DateTime
            },
            Reconciliation = new ReconciliationMetrics
            {
                CompletenessPercentage = 100.0,
                AuditRecordsCount = 0
            },
            ModelDrift = new ModelDriftMetrics
            {
                OosPerformanceValue = 0.0,
                BaselineComparison = 0.0,
                DegradationFlag = false
            }
        };
    }
}
