/*
 * Carries one lot's sell-decision inputs: identifiers, time bounds, current portfolio weights, and
 * the flags and ratios the policies read. EnsureValid rejects inconsistent time bounds and
 * weights. The two helpers translate a sell ratio of the lot into portfolio-weight terms: one caps
 * the ratio so the security stays at or above the strategic core floor, the other gives the
 * security weight left after selling.
 */
namespace ObleNor.Modules.SignalEngine.Domain;

public sealed record SellDecisionInput(
    Guid PositionLotId,
    Guid CycleId,
    string EvidenceId,
    string DatasetId,
    string ModelVersion,
    string ConfigVersion,
    string CodeSha,
    DateTimeOffset AsOf,
    DateTimeOffset PublishedAtCutoff,
    decimal CurrentSecurityPortfolioWeight,
    decimal CurrentLotPortfolioWeight,
    decimal StrategicCoreFloorWeight,
    bool HardImpairmentApproved,
    bool CapitalFloorBreached,
    decimal SurvivalSellRatioOfLot,
    decimal GapBelowFloorAtr,
    int ConsecutiveCloseBreaches,
    bool CooldownSatisfied,
    decimal ConcentrationSellRatioOfLot,
    decimal OpportunityEdgeLowerBound,
    decimal OpportunitySellRatioOfLot)
{
    public void EnsureValid()
    {
        if (PublishedAtCutoff > AsOf)
            throw new InvalidOperationException("PublishedAtCutoff cannot be later than AsOf.");

        if (CurrentSecurityPortfolioWeight is < 0m or > 1m)
            throw new InvalidOperationException("CurrentSecurityPortfolioWeight must be between 0 and 1.");

        // A lot is part of its security's holding, so lot weight may never exceed the security
        // weight.
        if (CurrentLotPortfolioWeight is < 0m or > 1m || CurrentLotPortfolioWeight > CurrentSecurityPortfolioWeight)
            throw new InvalidOperationException("CurrentLotPortfolioWeight must be between 0 and the security weight.");

        if (StrategicCoreFloorWeight is < 0m or > 1m)
            throw new InvalidOperationException("StrategicCoreFloorWeight must be between 0 and 1.");
    }

    public decimal MaxSellRatioPreservingStrategicCore()
    {
        // Guards the division below; with no lot weight, no ratio can be sold.
        if (CurrentLotPortfolioWeight <= 0m)
            return 0m;

        var reducibleSecurityWeight = Math.Max(0m, CurrentSecurityPortfolioWeight - StrategicCoreFloorWeight);
        // E.g. security 0.12, floor 0.05, lot 0.10 gives 0.07 / 0.10 = 0.7, while a lot of 0.04
        // gives 1.75, clamped to selling the whole lot (1).
        return Math.Clamp(reducibleSecurityWeight / CurrentLotPortfolioWeight, 0m, 1m);
    }

    public decimal TargetSecurityPortfolioWeightAfter(decimal sellRatioOfLot)
    {
        // Out-of-range ratios are clamped first; e.g. lot 0.10 at ratio 0.4 sells 0.04, taking
        // security weight 0.12 to 0.08.
        var soldWeight = CurrentLotPortfolioWeight * Math.Clamp(sellRatioOfLot, 0m, 1m);
        var targetWeight = Math.Max(0m, CurrentSecurityPortfolioWeight - soldWeight);
        return decimal.Round(targetWeight, 8, MidpointRounding.ToEven);
    }
}
