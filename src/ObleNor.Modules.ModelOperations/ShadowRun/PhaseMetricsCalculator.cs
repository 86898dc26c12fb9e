/*
 * Turns a list of daily returns into one phase's metrics: day count, compounded total return,
 * annualized Sharpe, win rate and maximum drawdown. An empty list yields all zeros; each helper
 * reads the same list on its own, with no shared state.
 */
namespace ObleNor.Modules.ModelOperations.ShadowRun;

/// <summary>
/// Tính metrics cho từng phase của shadow run.
/// </summary>
public sealed class PhaseMetricsCalculator
{
    private const decimal AnnualizationFactor = 252m;

    public static PhaseMetricsDto Calculate(List<decimal> dailyReturns)
    {
        if (dailyReturns.Count == 0)
            return new(0, 0m, 0m, 0m, 0m);

        var totalReturn = CalculateTotalReturn(dailyReturns);
        var (sharpe, _) = CalculateSharpeAndStdDev(dailyReturns);
        var winRate = CalculateWinRate(dailyReturns);
        var maxDd = CalculateMaxDrawdown(dailyReturns);

        return new PhaseMetricsDto(dailyReturns.Count, totalReturn, sharpe, winRate, maxDd);
    }

    private static decimal CalculateTotalReturn(List<decimal> returns)
    {
        // Returns compound in double, so 0.1 then -0.1 gives 1.1 × 0.9 = 0.99, a total of -0.01.
        var compounded = returns.Aggregate(1.0, (acc, r) => acc * (double)(1 + r));
        return (decimal)(compounded - 1.0);
    }

    private static (decimal sharpe, decimal stdDev) CalculateSharpeAndStdDev(List<decimal> returns)
    {
        var mean = returns.Average();
        // Population variance, dividing by the count rather than count minus one.
        var variance = returns.Average(r => (r - mean) * (r - mean));
        var stdDev = (decimal)Math.Sqrt((double)variance);
        // Constant returns give zero deviation, and Sharpe is reported as 0 instead of dividing by
        // zero.
        if (stdDev == 0) return (0m, 0m);
        return (mean / stdDev * (decimal)Math.Sqrt((double)AnnualizationFactor), stdDev);
    }

    private static decimal CalculateWinRate(List<decimal> returns)
    {
        if (returns.Count == 0) return 0m;
        return (decimal)returns.Count(r => r > 0) / returns.Count;
    }

    private static decimal CalculateMaxDrawdown(List<decimal> returns)
    {
        if (returns.Count == 0) return 0m;

        var peak = 1m;
        var cumulative = 1m;
        var maxDd = 0m;

        foreach (var r in returns)
        {
            cumulative *= 1 + r;
            if (cumulative > peak) peak = cumulative;
            // Drawdown is measured from the running peak: 0.1 then -0.2 gives peak 1.1, cumulative
            // 0.88, so dd is -0.2, returned as 0.2.
            var dd = (cumulative - peak) / peak;
            if (dd < maxDd) maxDd = dd;
        }

        return Math.Abs(maxDd);
    }
}
