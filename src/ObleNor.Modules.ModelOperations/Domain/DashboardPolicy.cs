
namespace ObleNor.Modules.ModelOperations.Domain;

/// <summary>
/// DashboardPolicy - Domain rules for portfolio and risk monitoring
/// Pure business logic for dashboard calculations and validation
/// </summary>
public static class DashboardPolicy
{
    /// <summary>
    /// AggregatePortfolio - Aggregate portfolio positions to total value
    /// Sums market_value across all positions and assigns each position its weight
    /// </summary>
    public static Portfolio AggregatePortfolio(List<PortfolioPosition> positions)
    {
        // An empty list returns a zero total with no positions, which validation accepts because
        // the weight-sum check is skipped.
        if (positions.Count == 0)
            return new Portfolio(decimal.Zero, new());

        // Negative market values reduce the total. A total of zero or less gives every position a
        // weight of 0 instead of throwing DivideByZeroException.
        var totalValue = positions.Sum(p => p.MarketValue);

        // Weights are percentages, not fractions. For example, 2500 out of 10000 gives 25.
        var positionsWithWeights = positions
            .Select(p => new PortfolioPosition(
                p.Symbol,
                p.Quantity,
                p.MarketPrice,
                p.MarketValue,
                totalValue > decimal.Zero
                    ? (p.MarketValue / totalValue) * 100
                    : decimal.Zero
            ))
            .ToList();

        return new Portfolio(totalValue, positionsWithWeights);
    }

    /// <summary>
    /// ValidateDashboardData - Business rule validation
    /// Ensures data integrity before returning to client
    /// </summary>
    public static (bool IsValid, List<string> Errors) ValidateDashboardData(
        Portfolio portfolio,
        RiskMetricsSnapshot riskMetrics,
        List<SimpleStressResult> stressResults,
        List<ActiveAlert> alerts)
    {
        var errors = new List<string>();

        // Portfolio must have valid total value
        if (portfolio.TotalValue < decimal.Zero)
            errors.Add("Portfolio total value cannot be negative");

        // Weights must sum to 100%
        if (portfolio.Positions.Count > 0)
        {
            var totalWeight = portfolio.Positions.Sum(p => p.WeightPercent);
            // Each weight is a decimal division that may not be exact, so the sum can drift
            // slightly from 100. The check allows 0.1 either way. With a zero total every weight
            // is 0, which fails here.
            if (Math.Abs(totalWeight - 100) > 0.1m)
                errors.Add($"Portfolio weights must sum to 100% (actual: {totalWeight:F2}%)");
        }

        // Risk metrics sanity checks
        if (riskMetrics.VAR95 < decimal.Zero)
            errors.Add("VAR95 cannot be negative");

        if (riskMetrics.VolatilityPercent < decimal.Zero)
            errors.Add("Volatility cannot be negative");

        if (riskMetrics.TopFivePercent < decimal.Zero || riskMetrics.TopFivePercent > 100)
            errors.Add("Top-5% concentration must be between 0-100");

        // Stress results validation
        foreach (var stress in stressResults)
        {
            // Scenario names must match exactly and are case-sensitive, so "Bull" is rejected.
            if (!IsValidScenarioName(stress.Scenario))
                errors.Add($"Invalid scenario name: {stress.Scenario}");

            if (stress.StressedVAR < decimal.Zero)
                errors.Add($"Stressed VAR for {stress.Scenario} cannot be negative");
        }

        // All failures are collected instead of stopping at the first, so the caller gets the full
        // list. Valid means the list is empty.
        return (errors.Count == 0, errors);
    }

    /// <summary>
    /// CalculateHealthScore - Portfolio health indicator
    /// 0-100 scale: starts at 100, minus concentration, volatility and alert penalties
    /// </summary>
    public static int CalculateHealthScore(
        RiskMetricsSnapshot riskMetrics,
        List<ActiveAlert> alerts)
    {
        int score = 100;

        // Penalize high concentration
        if (riskMetrics.TopFivePercent > 70)
            score -= 20;
        else if (riskMetrics.TopFivePercent > 50)
            score -= 10;

        // Penalize high volatility
        if (riskMetrics.VolatilityPercent > 25)
            score -= 15;
        else if (riskMetrics.VolatilityPercent > 15)
            score -= 5;

        // Penalize critical and warning alerts
        var criticalCount = alerts.Count(a => a.Severity == "Critical");
        var warningCount = alerts.Count(a => a.Severity == "Warning");

        // Each alert is penalized on its own, so two criticals cost 30. Severity matching is exact
        // and case-sensitive.
        score -= criticalCount * 15;
        score -= warningCount * 5;

        // Alert penalties have no cap. Seven critical alerts (-105) would push the score below 0,
        // so the result is clamped to 0..100.
        return Math.Max(0, Math.Min(100, score));
    }

    /// <summary>
    /// SummarizeRiskInsights - Generate textual risk summaries
    /// For UI display and alerts
    /// </summary>
    public static List<string> SummarizeRiskInsights(
        RiskMetricsSnapshot riskMetrics,
        List<SimpleStressResult> stressResults,
        List<ActiveAlert> alerts)
    {
        var insights = new List<string>();

        // Concentration risk
        if (riskMetrics.TopFivePercent > 60)
            insights.Add($"High concentration risk: Top 5 holdings at {riskMetrics.TopFivePercent:F1}%");

        // Volatility
        if (riskMetrics.VolatilityPercent > 20)
            insights.Add($"Elevated volatility: {riskMetrics.VolatilityPercent:F1}% annualized");
        else if (riskMetrics.VolatilityPercent < 8)
            insights.Add($"Low volatility: {riskMetrics.VolatilityPercent:F1}% annualized");

        // Sharpe ratio
        if (riskMetrics.SharpeRatio < 0.5m)
            insights.Add("Low risk-adjusted returns (Sharpe < 0.5)");
        else if (riskMetrics.SharpeRatio > 2.0m)
            insights.Add("Excellent risk-adjusted returns (Sharpe > 2.0)");

        // Stress exposure
        var worstCase = stressResults.OrderBy(s => s.PortfolioLossPercent).FirstOrDefault();
        // OrderBy is ascending, so the first result has the most negative loss percent. Losses are
        // negative numbers, so -15 is the threshold and -20 would trigger.
        if (worstCase != null && worstCase.PortfolioLossPercent < -15)
            insights.Add($"Significant downside risk: {worstCase.Scenario} scenario = {worstCase.PortfolioLossPercent:F1}% loss");

        // Alerts
        if (alerts.Any(a => a.Severity == "Critical"))
            insights.Add("⚠️ Critical alerts require immediate attention");

        // A fallback message is added so the returned list is never empty.
        if (insights.Count == 0)
            insights.Add("Portfolio is within safe parameters — no major risks detected");

        return insights;
    }

    /// <summary>
    /// IsStressSevere - Stress test threshold check
    /// A loss beyond 15% is severe
    /// </summary>
    public static bool IsStressSevere(SimpleStressResult stress)
    {
        // Losses are stored as negative percentages, so a loss of exactly 15% (-15) is not severe.
        return stress.PortfolioLossPercent < -15;
    }

    /// <summary>
    /// RankAlertsBySeverity - Sort alerts by urgency
    /// Critical > Warning > Initial
    /// </summary>
    public static List<ActiveAlert> RankAlertsBySeverity(List<ActiveAlert> alerts)
    {
        var severityOrder = new Dictionary<string, int>
        {
            { "Critical", 3 },
            { "Warning", 2 },
            { "Initial", 1 }
        };

        return alerts
            .OrderByDescending(a => severityOrder.GetValueOrDefault(a.Severity, 0))
            .ToList();
    }

    // ========== PRIVATE HELPERS ==========

    private static bool IsValidScenarioName(string name) =>
        name is "bull" or "bear" or "rateShock" or "volSpike";
}
