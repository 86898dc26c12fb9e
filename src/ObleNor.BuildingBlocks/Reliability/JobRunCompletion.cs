/*
 * Immutable outcome of one job run, matched to its start by run id.
 */
using System;

namespace ObleNor.BuildingBlocks.Reliability;

public sealed record JobRunCompletion(
    Guid JobRunId,
    JobRunStatus Status,
    string OutputHash,
    string Watermark,
    string ErrorCode,
    DateTimeOffset FinishedAt);
