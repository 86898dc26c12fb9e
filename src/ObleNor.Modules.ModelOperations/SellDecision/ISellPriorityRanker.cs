/*
 * Maps a position's risk figures to a SellPriority, then scores that priority using fund age and
 * liquidity percent.
 */
namespace ObleNor.Modules.ModelOperations.SellDecision;

public interface ISellPriorityRanker
{
    SellPriority RankByPolicy(
        decimal drawdown,
        decimal marginRatio,
        decimal concentration,
        decimal liquidity,
        int daysHeld);

    decimal CalculateScore(
        SellPriority priority,
        int fundAgeDays,
        decimal liquidityPercent);
}
