/*
 * Describes a request to rebuild a named projection to a target version and watermark.
 */
namespace ObleNor.BuildingBlocks.ReadModels;

public sealed record ProjectionRebuildRequest(
    Guid RebuildId,
    string ProjectionName,
    int TargetVersion,
    string ThroughWatermark,
    bool DryRun,
    string RequestedBy,
    DateTimeOffset RequestedAt);
