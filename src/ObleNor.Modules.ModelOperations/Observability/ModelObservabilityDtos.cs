/*
 * Plain data containers that group model-operations observability figures into five sections under
 * one aggregate object: batch SLA, data quality, duplicate detection, reconciliation and model
 * drift. They hold no logic, so other code fills and reads them.
 */
namespace ObleNor.Modules.ModelOperations.Observability;

public class ObservabilityMetricsDto
{
    /// <summary>
    /// The default! initializers only silence nullable warnings, so each section stays null until a
    /// caller assigns it.
    /// </summary>
    public BatchSlaMetrics BatchSla { get; set; } = default!;
    public DataQualityMetrics DataQuality { get; set; } = default!;
    public DuplicateDetectionMetrics DuplicateDetection { get; set; } = default!;
    public ReconciliationMetrics Reconciliation { get; set; } = default!;
    public ModelDriftMetrics ModelDrift { get; set; } = default!;
}

public class BatchSlaMetrics
{
    public int QueueDepth { get; set; }
    public double AverageCompletionTimeSeconds { get; set; }
    public double RetryRate { get; set; }
}

public class DataQualityMetrics
{
    public int QuarantineCount { get; set; }
    public int AgeMinutes { get; set; }
    /// <summary>
    /// Starts as an empty list, not null.
    /// </summary>
    public List<string> TopFailureReasons { get; set; } = [];
}

public class DuplicateDetectionMetrics
{
    public int ConstraintViolationCount { get; set; }
    /// <summary>
    /// Left unset, this holds DateTime.MinValue.
    /// </summary>
    public DateTime LastDetected { get; set; }
}

public class ReconciliationMetrics
{
    public double CompletenessPercentage { get; set; }
    public int AuditRecordsCount { get; set; }
}

public class ModelDriftMetrics
{
    public double OosPerformanceValue { get; set; }
    public double BaselineComparison { get; set; }
    public bool DegradationFlag { get; set; }
}
