using System;
using System.Linq;
using System.Collections.Generic;

namespace ObleNor.Modules.ModelOperations.Domain;

/// <summary>
/// RiskMetricsPolicy - Business rules for risk metric calculations
/// Fully decoupled from database, EF Core, and HTTP concerns
/// </summary>
public static class RiskMetricsPolicy
{
    /// <summary>
    /// Calculate daily return series from price history
    /// Pure business logic, no database dependencies
    /// </summary>
    public static PortfolioReturns CalculateReturns(List<decimal> prices, int lookbackDays = 252)
    {
        if (prices.Count < 2)
            return new PortfolioReturns(new(), 0);

        var returns = new List<decimal>();
        // Prices run oldest first and only the latest lookbackDays returns are used, so with 400
        // prices and lookback 252 the series covers prices 147..399 and the older ones are ignored.
        for (int i = Math.Max(1, prices.Count - lookbackDays); i < prices.Count; i++)
        {
            // A zero or negative previous price is skipped to avoid dividing by zero; the sample
            // size then counts only returns actually produced.
            if (prices[i - 1] > 0)
            {
                var dailyReturn = (prices[i] - prices[i - 1]) / prices[i - 1];
                returns.Add(dailyReturn);
            }
        }

        return new PortfolioReturns(returns, returns.Count);
    }

    /// <summary>
    /// VaR (95%) - Portfolio value at risk at 95% confidence level
    /// Formula: |(Mean - 1.645 * StdDev) * sqrt(252) * Portfolio Value|
    /// </summary>
    public static decimal CalculateVAR95(PortfolioReturns returns, decimal portfolioValue)
    {
        // Fewer than 30 returns yields 0, the same value as a zero risk result.
        if (returns.DailyReturns.Count < 30)
            return 0; // Insufficient data

        var mean = returns.DailyReturns.Average();
        // Population variance, dividing by N rather than N - 1.
        var variance = returns.DailyReturns.Sum(r => (r - mean) * (r - mean)) / returns.DailyReturns.Count;
        var stdDev = (decimal)Math.Sqrt((double)variance);

        // 95% VaR = mean - 1.645 * sigma
        var dailyVaR = mean - 1.645m * stdDev;
        // The daily figure is scaled by sqrt(252), about 15.87, and the sign is dropped so the
        // loss comes back as a positive amount.
        var annualVaR = Math.Abs(dailyVaR * (decimal)Math.Sqrt(252) * portfolioValue);

        return annualVaR;
    }

    /// <summary>
    /// Sharpe Ratio - Risk-adjusted return
    /// Formula: (Annual Return - Risk Free Rate) / (StdDev * sqrt(252))
    /// </summary>
    public static decimal CalculateSharpe(PortfolioReturns returns, decimal riskFreeRate = 0.045m)
    {
        if (returns.DailyReturns.Count < 30)
            return 0;

        var mean = returns.DailyReturns.Average();
        var variance = returns.DailyReturns.Sum(r => (r - mean) * (r - mean)) / returns.DailyReturns.Count;
        var stdDev = (decimal)Math.Sqrt((double)variance);

        // Flat returns would divide by zero, so the ratio is reported as 0.
        if (stdDev == 0)
            return 0;

        // Compounds the mean daily return over 252 days: 1.001^252 - 1 is about 0.286, or 28.6% a
        // year.
        var annualReturn = (1 + mean) * (decimal)Math.Pow(1 + (double)mean, 251) - 1;
        var annualStdDev = stdDev * (decimal)Math.Sqrt(252);

        return Math.Round((annualReturn - riskFreeRate) / annualStdDev, 3);
    }

    /// <summary>
    /// Sortino Ratio - Like Sharpe but only penalizes downside volatility
    /// More appropriate for asymmetric risk environments
    /// </summary>
    public static decimal CalculateSortino(PortfolioReturns returns, decimal riskFreeRate = 0.045m)
    {
        if (returns.DailyReturns.Count < 30)
            return 0;

        var mean = returns.DailyReturns.Average();
        var downside = returns.DailyReturns.Where(r => r < 0).ToList();

        // Squares only negative returns but divides by the full count, so days without a loss
        // count as zero downside deviation.
        var downsideVariance = downside.Sum(r => r * r) / returns.DailyReturns.Count;
        var downsideStdDev = (decimal)Math.Sqrt((double)downsideVariance);

        // With no losing days the downside deviation is zero and the ratio is reported as 0.
        if (downsideStdDev == 0)
            return 0;

        var annualReturn = (1 + mean) * (decimal)Math.Pow(1 + (double)mean, 251) - 1;
        var annualDownsideStdDev = downsideStdDev * (decimal)Math.Sqrt(252);

        return Math.Round((annualReturn - riskFreeRate) / annualDownsideStdDev, 3);
    }

    /// <summary>
    /// Calculate annualized volatility
    /// </summary>
    public static decimal CalculateVolatility(PortfolioReturns returns)
    {
        if (returns.DailyReturns.Count < 30)
            return 0;

        var mean = returns.DailyReturns.Average();
        var variance = returns.DailyReturns.Sum(r => (r - mean) * (r - mean)) / returns.DailyReturns.Count;
        var dailyStdDev = (decimal)Math.Sqrt((double)variance);

        var annualVolatility = dailyStdDev * (decimal)Math.Sqrt(252);
        return Math.Round(annualVolatility, 4);
    }

    /// <summary>
    /// Calculate concentration metrics from position weights
    /// </summary>
    public static (decimal top5, decimal herfindahl, decimal largest) CalculateConcentration(
        List<WeightBreakdown> weights)
    {
        if (!weights.Any())
            return (0, 0, 0);

        // Concentration Index: weight in top 5 assets
        var top5_weight = weights.Take(5).Sum(w => w.WeightPercent);

        // Largest single position
        var largest = weights.First().WeightPercent;

        // HHI = sum(weight^2) / 10000, max 1.0
        var herfindahl = weights.Sum(w => w.WeightPercent * w.WeightPercent) / 10000m;

        // Weights in percent: two 50% positions give (2500 + 2500) / 10000 = 0.5, and a single
        // 100% position gives 1.0; the cap at 1 limits inputs summing above 100%.
        return (Math.Round(top5_weight, 2), Math.Round(Math.Min(herfindahl, 1m), 2), Math.Round(largest, 2));
    }

    /// <summary>
    /// Detect concentration risks based on business rules
    /// </summary>
    public static List<string> DetectConcentrationRisks(
        List<WeightBreakdown> weights,
        decimal maxSinglePosition = 40m,
        decimal maxTopFivePercent = 60m)
    {
        var risks = new List<string>();

        if (!weights.Any())
            return risks;

        // Relies on the same descending order as CalculateConcentration.
        var largest = weights.First().WeightPercent;
        var top5 = weights.Take(5).Sum(w => w.WeightPercent);

        if (largest > maxSinglePosition)
            risks.Add($"High single-position concentration: {largest}% > {maxSinglePosition}%");

        if (top5 > maxTopFivePercent)
            risks.Add($"High top-5 concentration: {top5}% > {maxTopFivePercent}%");

        return risks;
    }

    /// <summary>
    /// Data quality assessment
    /// </summary>
    public static (int score, List<string> warnings) AssessDataQuality(
        PortfolioReturns returns,
        int minSampleSize = 30)
    {
        var score = 100;
        var warnings = new List<string>();

        if (returns.SampleSize < minSampleSize)
        {
            // Each missing day costs 2 points, so 10 days against a minimum of 30 loses 40.
            score -= (minSampleSize - returns.SampleSize) * 2;
            warnings.Add($"Insufficient data: {returns.SampleSize} days < {minSampleSize}");
        }

        // Check for extreme outliers
        var invalidReturns = returns.DailyReturns.Any(r => r > 1m || r < -1m);
        if (invalidReturns)
        {
            score -= 30;
            warnings.Add("Extreme or invalid returns detected");
        }

        // Check for returns far from the mean
        var mean = returns.DailyReturns.Count > 0 ? returns.DailyReturns.Average() : 0m;
        var outliers = returns.DailyReturns.Count(r => Math.Abs(r - mean) > 0.1m);
        // More than 10% of the sample lying over 0.1 from the mean costs 15 points; with an empty
        // series no outlier is found.
        if (outliers > returns.SampleSize * 0.1m)
        {
            score -= 15;
            warnings.Add($"High outlier count detected");
        }

        // Penalties can push the score below zero, so it is clamped at 0.
        return (Math.Max(0, score), warnings);
    }
}
