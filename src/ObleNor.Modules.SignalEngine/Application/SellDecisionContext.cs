using ObleNor.Modules.SignalEngine.Domain;

namespace ObleNor.Modules.SignalEngine.Application;

/// <summary>
/// As a positional record, equality compares every field, including ContentHash and QualityStatus.
/// </summary>
public sealed record SellDecisionContext(
    Guid ContextId,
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
    decimal OpportunitySellRatioOfLot,
    string QualityStatus,
    string ContentHash)
{
    /// <summary>
    /// Passes arguments by position and leaves out ContextId, QualityStatus and ContentHash. Many
    /// neighbouring arguments share a type, so reordering parameters on either side still compiles
    /// but silently swaps values.
    /// </summary>
    public SellDecisionInput ToDomainInput() => new(
        PositionLotId,
        CycleId,
        EvidenceId,
        DatasetId,
        ModelVersion,
        ConfigVersion,
        CodeSha,
        AsOf,
        PublishedAtCutoff,
        CurrentSecurityPortfolioWeight,
        CurrentLotPortfolioWeight,
        StrategicCoreFloorWeight,
        HardImpairmentApproved,
        CapitalFloorBreached,
        SurvivalSellRatioOfLot,
        GapBelowFloorAtr,
        ConsecutiveCloseBreaches,
        CooldownSatisfied,
        ConcentrationSellRatioOfLot,
        OpportunityEdgeLowerBound,
        OpportunitySellRatioOfLot);
}
