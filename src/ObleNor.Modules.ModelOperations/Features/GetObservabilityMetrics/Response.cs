/*
 * Groups five metric records from the Observability namespace with the time they were collected.
 */
using ObleNor.Modules.ModelOperations.Observability;

namespace ObleNor.Modules.ModelOperations.Features.GetObservabilityMetrics;

public sealed record Response(
    BatchSlaMetrics BatchSla,
    DataQualityMetrics DataQuality,
    DuplicateDetectionMetrics Duplicates,
    ReconciliationMetrics Reconciliation,
    ModelDriftMetrics ModelDrift,
    DateTime CollectedAt
);
