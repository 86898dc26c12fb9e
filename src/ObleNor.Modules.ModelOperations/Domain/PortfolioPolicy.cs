// ============================================================================
// File: src/ObleNor.Modules.ModelOperations/Domain/PortfolioPolicy.cs
// Layer: Domain
// Purpose: Portfolio analytics — drift analysis, concentration checks;
//          pure-logic, no application/infrastructure dependencies.
// ============================================================================
namespace ObleNor.Modules.ModelOperations.Domain;

/// <summary>
/// Portfolio analytics and rebalance policy templates. Pure domain logic — no dependencies.
/// Implements drift analysis, concentration checks, and rebalance recommendations.
/// </summary>
public static class PortfolioPolicy
{
    /// <summary>
    /// Aggregate positions across symbols to compute portfolio snapshot.
    /// Returns portfolio with total market value.
    /// </summary>
    public static PortfolioSnapshot AggregatePortfolio(
        Guid portfolioId,
        DateOnly snapshotDate,
        List<Position> positions)
    {
        if (positions == null || positions.Count == 0)
        {
            return new PortfolioSnapshot(portfolioId, snapshotDate, new(), 0m);
        }

        decimal totalMarketValue = positions
            .Where(p => p.Quantity > 0 && p.MarketPrice > 0)
            .Sum(p => p.Quantity * p.MarketPrice);

        return new PortfolioSnapshot(portfolioId, snapshotDate, positions, totalMarketValue);
    }

    /// <summary>
    /// Calculate current weight of each position in the portfolio.
    /// Returns breakdown with symbol, market value, and current weight %.
    /// </summary>
    public static List<WeightBreakdown> CalculateCurrentWeights(PortfolioSnapshot portfolio)
    {
        // Returns empty when there is no priced holding, which also avoids dividing by zero below.
        if (portfolio.TotalMarketValue == 0)
            return new List<WeightBreakdown>();

        // Same filter as the total in AggregatePortfolio, so the weights of the kept positions sum
        // to about 100. Each weight is rounded to 2 places, so the sum can be off by a few
        // hundredths.
        var breakdowns = portfolio.Positions
            .Where(p => p.Quantity > 0 && p.MarketPrice > 0)
            .Select(p =>
            {
                decimal marketValue = p.Quantity * p.MarketPrice;
                decimal weightPercent = (marketValue / portfolio.TotalMarketValue) * 100m;
                
                return new WeightBreakdown(
                    p.Symbol,
                    p.Quantity,
                    marketValue,
                    Math.Round(weightPercent, 2),
                    0m,
                    0m);
            })
            .OrderByDescending(w => w.WeightPercent)
            .ToList();

        return breakdowns;
    }

    /// <summary>
    /// Check if portfolio is drifted from target allocation.
    /// Returns analysis with drift breakdown and rebalance recommendation.
    /// </summary>
    public static RebalanceAnalysis AnalyzeDrift(
        PortfolioSnapshot portfolio,
        List<TargetWeight> targetWeights,
        decimal driftThreshold)
    {
        var currentWeights = CalculateCurrentWeights(portfolio);
        
        var breakdown = currentWeights
            .Select(current =>
            {
                // A held symbol with no target counts as target 0, so its whole weight becomes
                // drift. If a symbol has several targets, only the first is used.
                var targetWeight = targetWeights.FirstOrDefault(t => t.Symbol == current.Symbol)?.TargetPercent ?? 0m;
                var drift = Math.Abs(current.WeightPercent - targetWeight);
                
                return current with { TargetPercent = targetWeight, DriftPercent = Math.Round(drift, 2) };
            })
            .ToList();

        // Targets for symbols not held are added with weight 0 and drift equal to the target, e.g.
        // a 10% target for an unheld symbol gives drift 10.
        foreach (var target in targetWeights.Where(t => !breakdown.Any(b => b.Symbol == t.Symbol)))
        {
            breakdown.Add(new WeightBreakdown(
                target.Symbol,
                0m,
                0m,
                0m,
                target.TargetPercent,
                target.TargetPercent));
        }

        // Max throws on an empty sequence, so this needs at least one held position or one target
        // weight.
        decimal worstDrift = breakdown.Max(b => b.DriftPercent);
        bool needsRebalancing = worstDrift > driftThreshold;
        
        var recommendations = breakdown
            .Where(b => b.DriftPercent > driftThreshold / 2)
            .Select(b => b.WeightPercent > b.TargetPercent
                ? $"SELL {b.Symbol} to reduce {b.WeightPercent}% → {b.TargetPercent}%"
                : $"BUY {b.Symbol} to increase {b.WeightPercent}% → {b.TargetPercent}%")
            .ToList();

        return new RebalanceAnalysis(
            breakdown.OrderByDescending(b => b.DriftPercent).ToList(),
            worstDrift,
            needsRebalancing,
            recommendations);
    }

    /// <summary>
    /// Check if portfolio is overly concentrated in a single position.
    /// </summary>
    public static (bool IsValid, List<string> Issues) ValidateConcentration(
        PortfolioSnapshot portfolio,
        decimal maxSinglePosition = 40m,
        decimal maxTopFivePercent = 60m)
    {
        var issues = new List<string>();
        var breakdown = CalculateCurrentWeights(portfolio);

        var maxWeight = breakdown.FirstOrDefault();
        if (maxWeight != null && maxWeight.WeightPercent > maxSinglePosition)
        {
            issues.Add($"Single position {maxWeight.Symbol} exceeds {maxSinglePosition}% limit (actual: {maxWeight.WeightPercent}%)");
        }

        var topFiveWeight = breakdown.Take(5).Sum(w => w.WeightPercent);
        if (topFiveWeight > maxTopFivePercent)
        {
            issues.Add($"Top 5 holdings exceed {maxTopFivePercent}% limit (actual: {topFiveWeight}%)");
        }

        return (IsValid: issues.Count == 0, Issues: issues);
    }

    /// <summary>
    /// Estimate rebalancing cost from slippage and per-trade fees.
    /// </summary>
    public static decimal EstimateRebalanceCost(
        RebalanceAnalysis analysis,
        decimal slippageBps = 10m,
        decimal feePercent = 0.001m)
    {
        int tradeCount = analysis.TradesRequired.Count;
        // Zero-weight rows added for missing targets have market value 0, so this sum equals the
        // portfolio's priced total.
        decimal totalMarketValue = analysis.Breakdown.Sum(b => b.MarketValue);
        
        if (totalMarketValue == 0)
            return 0m;

        // Basis points: 10 bps on 100,000 is 100,000 × 10 / 10,000 = 100.
        decimal slippageCost = (totalMarketValue * slippageBps) / 10000m;
        
        // The fee is charged on the full portfolio value per trade, not on the traded amount:
        // 100,000 × 0.001 × 3 trades = 300.
        decimal feeCost = totalMarketValue * feePercent * tradeCount;
        
        return Math.Round(slippageCost + feeCost, 2);
    }

    /// <summary>
    /// Apply buy-sell discipline check: only rebalance if drift is material.
    /// </summary>
    public static bool IsBalanced(RebalanceAnalysis analysis, decimal driftThreshold = 5m)
    {
        // A drift exactly at the threshold counts as balanced, which matches the strict
        // greater-than used in AnalyzeDrift.
        return analysis.WorstDriftPercent <= driftThreshold;
    }

    /// <summary>
    /// Validate rebalance request: ensure target weights are valid.
    /// </summary>
    public static (bool IsValid, List<string> Errors) ValidateRebalanceRequest(
        PortfolioSnapshot portfolio,
        List<TargetWeight> targetWeights,
        decimal minPortfolioValue = 1000m)
    {
        var errors = new List<string>();

        if (portfolio.TotalMarketValue < minPortfolioValue)
        {
            errors.Add($"Portfolio too small (${portfolio.TotalMarketValue}, minimum ${minPortfolioValue})");
        }

        if (!targetWeights.Any())
        {
            errors.Add("No target weights specified");
        }

        var totalTargetPercent = targetWeights.Sum(t => t.TargetPercent);
        // The sum may differ from 100 by up to 1 point, so 99.5 passes and 98.9 fails.
        if (Math.Abs(totalTargetPercent - 100m) > 1m)
        {
            errors.Add($"Target weights don't sum to 100% (actual: {totalTargetPercent}%)");
        }

        // This check runs independently of the sum check, so one bad target can produce errors
        // from both.
        var invalidTargets = targetWeights.Where(t => t.TargetPercent < 0 || t.TargetPercent > 100);
        foreach (var invalid in invalidTargets)
        {
            errors.Add($"Invalid target weight for {invalid.Symbol}: {invalid.TargetPercent}%");
        }

        return (IsValid: errors.Count == 0, Errors: errors);
    }

    /// <summary>
    /// Generate summary of rebalance recommendation in human-readable format.
    /// </summary>
    public static string SummarizeRebalance(RebalanceAnalysis analysis)
    {
        if (!analysis.NeedsRebalancing)
        {
            return "Portfolio is already balanced. No trades needed.";
        }

        // Uses NeedsRebalancing, not the count of suggested trades, to decide whether rebalancing
        // is reported, so trades listed for a drift under the threshold are not.
        var summary = $"Rebalancing required ({analysis.TradesRequired.Count} trades):\n";
        
        foreach (var trade in analysis.TradesRequired.Take(5))
        {
            summary += $"  • {trade}\n";
        }

        if (analysis.TradesRequired.Count > 5)
        {
            // This line has no trailing newline, unlike the bullet lines above it.
            summary += $"  • ... and {analysis.TradesRequired.Count - 5} more trades";
        }

        return summary;
    }
}
