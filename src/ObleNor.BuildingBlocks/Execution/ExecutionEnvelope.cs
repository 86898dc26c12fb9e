/*
 * Pins one execution's inputs: an as-of instant, a publication cutoff no later than it, scope,
 * idempotency and correlation keys, a version set and a content hash.
 */
using ObleNor.BuildingBlocks.Versioning;

namespace ObleNor.BuildingBlocks.Execution;

public sealed record ExecutionEnvelope(
    DateTimeOffset AsOf,
    DateTimeOffset PublishedAtCutoff,
    string ScopeKey,
    string IdempotencyKey,
    string CorrelationId,
    VersionSet VersionSet,
    string ContentHash)
{
    /// <summary>
    /// A cutoff equal to AsOf passes. Nested VersionSet validation runs last, only after the
    /// envelope's own checks succeed.
    /// </summary>
    public void EnsureValid()
    {
        if (PublishedAtCutoff > AsOf)
        {
            throw new InvalidOperationException("PublishedAtCutoff cannot be after AsOf.");
        }

        if (string.IsNullOrWhiteSpace(ScopeKey)
            || string.IsNullOrWhiteSpace(IdempotencyKey)
            || string.IsNullOrWhiteSpace(CorrelationId)
            || string.IsNullOrWhiteSpace(ContentHash))
        {
            throw new InvalidOperationException("Execution envelope identifiers are required.");
        }

        VersionSet.EnsureValid();
    }
}
