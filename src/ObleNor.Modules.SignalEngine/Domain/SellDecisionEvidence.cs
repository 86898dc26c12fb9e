/*
 * Holds the version identifiers, time cutoffs and weights behind a sell decision, and the guard
 * throws on the first broken rule: a blank identifier, a publish cutoff after the as-of time, a
 * ratio or weight outside 0 to 1, or a target weight above the current one. The checks run in that
 * order, so only the first fault is reported.
 */
namespace ObleNor.Modules.SignalEngine.Domain;

public sealed record SellDecisionEvidence(
    string EvidenceId,
    string DatasetId,
    string ModelVersion,
    string ConfigVersion,
    string CodeSha,
    DateTimeOffset AsOf,
    DateTimeOffset PublishedAtCutoff,
    decimal SellRatioOfLot,
    decimal CurrentPortfolioWeight,
    decimal StrategicCoreFloorWeight,
    decimal TargetPortfolioWeightAfter);

public static class SellDecisionEvidenceGuard
{
    public static void EnsureValid(SellDecisionEvidence evidence)
    {
        if (string.IsNullOrWhiteSpace(evidence.EvidenceId) ||
            string.IsNullOrWhiteSpace(evidence.DatasetId) ||
            string.IsNullOrWhiteSpace(evidence.ModelVersion) ||
            string.IsNullOrWhiteSpace(evidence.ConfigVersion) ||
            string.IsNullOrWhiteSpace(evidence.CodeSha))
        {
            throw new InvalidOperationException("Evidence and VersionSet fields are required.");
        }

        // Equal times pass; only a cutoff strictly later than AsOf is rejected.
        if (evidence.PublishedAtCutoff > evidence.AsOf)
        {
            throw new InvalidOperationException("Look-ahead evidence is forbidden.");
        }

        EnsureUnitInterval(evidence.SellRatioOfLot, nameof(evidence.SellRatioOfLot));
        EnsureUnitInterval(evidence.CurrentPortfolioWeight, nameof(evidence.CurrentPortfolioWeight));
        EnsureUnitInterval(evidence.StrategicCoreFloorWeight, nameof(evidence.StrategicCoreFloorWeight));
        EnsureUnitInterval(evidence.TargetPortfolioWeightAfter, nameof(evidence.TargetPortfolioWeightAfter));

        // Equal weights pass: current 0.30 with target 0.30 is accepted, but target 0.35 throws.
        if (evidence.TargetPortfolioWeightAfter > evidence.CurrentPortfolioWeight)
        {
            throw new InvalidOperationException("Sell decision cannot increase portfolio weight.");
        }
    }

    private static void EnsureUnitInterval(decimal value, string name)
    {
        // Both bounds are inclusive, so 0 and 1 pass.
        if (value is < 0m or > 1m)
        {
            throw new ArgumentOutOfRangeException(name, value, "Expected 0..1.");
        }
    }
}
