using System;
using System.Collections.Generic;

namespace ObleNor.Modules.ModelOperations.Domain
{
    /// <summary>
    /// Portfolio snapshot
    /// </summary>
    public sealed record Portfolio(
        decimal TotalValue,
        List<PortfolioPosition> Positions);

    /// <summary>
    /// Single portfolio position
    /// </summary>
    public sealed record PortfolioPosition(
        string Symbol,
        decimal Quantity,
        decimal MarketPrice,
        decimal MarketValue,
        decimal WeightPercent);

    /// <summary>
    /// Risk metrics snapshot
    /// </summary>
    public sealed record RiskMetricsSnapshot(
        decimal VAR95,
        decimal SharpeRatio,
        decimal SortinoRatio,
        decimal VolatilityPercent,
        decimal TopFivePercent,
        decimal MaxPositionPercent);
}
