/*
 * Lists the five health states a read-model projection can report.
 */
namespace ObleNor.BuildingBlocks.ReadModels;

public enum ProjectionHealth
{
    Current,
    Stale,
    Rebuilding,
    Failed,
    Quarantined
}
