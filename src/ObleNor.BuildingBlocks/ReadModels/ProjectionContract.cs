/*
 * Holds a projection's build metadata and reports its health from status flags and the age of its
 * last build.
 */
namespace ObleNor.BuildingBlocks.ReadModels;

public sealed record ProjectionContract(
    string Name,
    int Version,
    string SourceWatermark,
    DateTimeOffset BuiltAt,
    TimeSpan StaleAfter,
    string Owner)
{
    public ProjectionHealth Evaluate(
        DateTimeOffset now,
        bool rebuilding = false,
        bool failed = false,
        bool quarantined = false)
    {
        // The flags take priority in the order quarantined, failed, rebuilding, regardless of
        // build age.
        if (quarantined)
        {
            return ProjectionHealth.Quarantined;
        }

        if (failed)
        {
            return ProjectionHealth.Failed;
        }

        if (rebuilding)
        {
            return ProjectionHealth.Rebuilding;
        }

        // An age exactly equal to StaleAfter still counts as Current; only a strictly greater age
        // is Stale.
        return now - BuiltAt > StaleAfter
            ? ProjectionHealth.Stale
            : ProjectionHealth.Current;
    }
}
