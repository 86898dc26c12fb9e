namespace ObleNor.Modules.ModelOperations.SellDecision;

/// <summary>
/// Priority ranking for sell decisions (1=Critical, 7=Low)
/// </summary>
public enum SellPriority
{
    /// <summary>
    /// Lower means more urgent; default(SellPriority) is 0 and matches no member.
    /// </summary>
    HardImpairment = 1,
    PortfolioSurvival = 2,
    DynamicProfitFloor = 3,
    Concentration = 4,
    Liquidity = 5,
    OpportunityCost = 6,
    ReentryOption = 7
}
