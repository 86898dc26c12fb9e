/*
 * Carries provenance and timing metadata for a point-in-time record. Constructing it does not
 * validate anything; callers must invoke EnsureValid to reject bad values. Usability at a cutoff
 * is checked separately.
 */
namespace ObleNor.BuildingBlocks.DataIntegrity;

public sealed record PitRecordMetadata(
    string SourceId,
    DateTimeOffset SourceEventTime,
    DateTimeOffset PublishedAt,
    DateTimeOffset IngestedAt,
    DateTimeOffset EffectiveFrom,
    DateTimeOffset? EffectiveTo,
    int RevisionNo,
    string ContentHash,
    string DatasetId,
    DataQualityStatus QualityStatus)
{
    /// <summary>
    /// Checks run in order and throw at the first failure. A RevisionNo of zero is accepted, and a
    /// null EffectiveTo skips the range check.
    /// </summary>
    public void EnsureValid()
    {
        if (string.IsNullOrWhiteSpace(SourceId))
        {
            throw new ArgumentException("SourceId is required.");
        }

        if (string.IsNullOrWhiteSpace(ContentHash))
        {
            throw new ArgumentException("ContentHash is required.");
        }

        if (string.IsNullOrWhiteSpace(DatasetId))
        {
            throw new ArgumentException("DatasetId is required.");
        }

        if (RevisionNo < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(RevisionNo));
        }

        // Equal timestamps pass; only ingestion strictly before publication is rejected.
        if (IngestedAt < PublishedAt)
        {
            throw new ArgumentException("IngestedAt cannot precede PublishedAt.");
        }

        if (EffectiveTo.HasValue && EffectiveTo.Value < EffectiveFrom)
        {
            throw new ArgumentException("EffectiveTo cannot precede EffectiveFrom.");
        }
    }

    /// <summary>
    /// Only Pass qualifies, so Warn also fails. With PublishedAt at 09:00, a cutoff of 09:00 is
    /// usable and 08:59 is not. The effective range is not consulted, and this does not call
    /// EnsureValid.
    /// </summary>
    public bool IsUsableAt(DateTimeOffset decisionCutoff)
        => QualityStatus == DataQualityStatus.Pass && PublishedAt <= decisionCutoff;
}

public enum DataQualityStatus
{
    Pass,
    Warn,
    Quarantined
}
