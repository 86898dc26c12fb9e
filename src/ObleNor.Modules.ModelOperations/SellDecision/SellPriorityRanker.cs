using Microsoft.Extensions.Logging;

namespace ObleNor.Modules.ModelOperations.SellDecision;

/// <summary>Weighted policy ranking for sell priorities.</summary>
public class SellPriorityRanker : ISellPriorityRanker
{
    /// <summary>
    /// Rank a decision using weighted policy.
    /// Order: HARD_IMPAIRMENT > PORTFOLIO_SURVIVAL > DYNAMIC_PROFIT_FLOOR > 
    ///        CONCENTRATION > LIQUIDITY > OPPORTUNITY_COST > RE_ENTRY_OPTION
    /// </summary>
    public SellPriority RankByPolicy(
        decimal drawdown,
        decimal marginRatio,
        decimal concentration,
        decimal liquidity,
        int daysHeld)
    {
        // Hard impairment: drawdown of 30% or more
        if (drawdown <= -0.30m)
            return SellPriority.HardImpairment;

        // Portfolio survival: MarginRatio < 0.2
        if (marginRatio < 0.2m)
            return SellPriority.PortfolioSurvival;

        // Dynamic profit floor
        if (drawdown <= -0.10m)
            return SellPriority.DynamicProfitFloor;

        // Concentration: any item contributing > 25%
        if (concentration > 0.25m)
            return SellPriority.Concentration;

        // Liquidity: < 20%
        if (liquidity < 0.20m)
            return SellPriority.Liquidity;

        // Opportunity cost: moderate drawdown
        if (drawdown <= -0.05m)
            return SellPriority.OpportunityCost;

        // Default: still holding for option/re-entry
        return SellPriority.ReentryOption;
    }

    /// <summary>Calculate numeric score for priority queuing</summary>
    public decimal CalculateScore(SellPriority priority, int fundAgeDays, decimal liquidityPercent)
    {
        var baseScore = priority switch
        {
            SellPriority.HardImpairment => 1000m,
            SellPriority.PortfolioSurvival => 500m,
            SellPriority.DynamicProfitFloor => 300m,
            SellPriority.Concentration => 200m,
            SellPriority.Liquidity => 150m,
            SellPriority.OpportunityCost => 100m,
            SellPriority.ReentryOption => 50m,
            _ => 0m
        };

        // Adjust score for aging funds and low liquidity
        var ageBoost = fundAgeDays > 365 ? -50m : 0m;
        var liquidityBoost = liquidityPercent < 0.20m ? -25m : 0m;

        return baseScore + ageBoost + liquidityBoost;
    }
}
