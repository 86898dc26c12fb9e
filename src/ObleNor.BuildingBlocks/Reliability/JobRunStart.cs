/*
 * Immutable start request for a job run, carrying its type, version, scope, idempotency key,
 * watermark and input hash.
 */
using System;
using ObleNor.BuildingBlocks.Versioning;

namespace ObleNor.BuildingBlocks.Reliability;

public sealed record JobRunStart(
    Guid JobRunId,
    string JobType,
    int JobVersion,
    string ScopeKey,
    string IdempotencyKey,
    string Watermark,
    VersionSet VersionSet,
    string InputHash,
    string TraceId,
    DateTimeOffset RequestedAt);
