/*
 * Records one projection build and checks its age against the build time.
 */
using System;

namespace ObleNor.BuildingBlocks.ReadModels;

public sealed record ProjectionCheckpoint(
    string ProjectionName,
    int ProjectionVersion,
    string SourceWatermark,
    Guid? LastEventId,
    string ContentHash,
    DateTimeOffset BuiltAt)
{
    /// <summary>
    /// Strict comparison: an age exactly equal to maximumAge still counts as fresh.
    /// </summary>
    public bool IsStale(DateTimeOffset now, TimeSpan maximumAge)
        => now - BuiltAt > maximumAge;
}
