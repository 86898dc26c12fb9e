/*
 * Turns a replay result into a ShadowRunMetrics record. CalculateAsync copies the replay's daily
 * returns into a list and warns when there are fewer than 252 of them. It then derives each metric
 * through private helpers: total return and maximum drawdown come from the portfolio value
 * history, and the rest come from the daily returns. The Calmar, overfit and percentile helpers
 * all reuse CalculateSharpeRatio. The calculator holds no state beyond its logger and constants,
 * so calls do not depend on each other.
 */
using Microsoft.Extensions.Logging;

namespace ObleNor.Modules.ModelOperations.ShadowRun;

public sealed class MetricsCalculator
{
    private readonly ILogger<MetricsCalculator> _logger;
    /// <summary>
    /// Used both as the minimum day count before the warning and as the annualising factor for the
    /// Sharpe and Calmar ratios.
    /// </summary>
    private const int TradingDaysPerYear = 252;
    private static readonly decimal RiskFreeRate = 0.02m;

    public MetricsCalculator(ILogger<MetricsCalculator> logger)
    {
        _logger = logger;
    }

    public async Task<ShadowRunMetrics> CalculateAsync(
        ReplayResult replay,
        IReadOnlyList<DataBackfiller.OhlcvBar> ohlcvBars,
        IReadOnlyList<DataBackfiller.FeeScheduleEntry> feeSchedule,
        CancellationToken cancellationToken)
    {
        await Task.Delay(10, cancellationToken); // Simulate calculation time

        _logger.LogInformation(
            "Calculating metrics for {OrderCount} orders, {TradingDays} days",
            replay.Orders.Count,
            replay.DailyReturns.Count);

        var returns = replay.DailyReturns.ToList();

        // This check only logs a warning. Every metric is still computed from however many days
        // there are.
        if (returns.Count < TradingDaysPerYear)
        {
            _logger.LogWarning(
                "Insufficient data for annual metrics: {DayCount} < {MinDays}",
                returns.Count,
                TradingDaysPerYear);
        }

        var totalReturn = CalculateTotalReturn(replay.PortfolioHistory);
        var sharpeRatio = CalculateSharpeRatio(returns);
        var calmarRatio = CalculateCalmarRatio(totalReturn, returns);
        var maxDrawdown = CalculateMaxDrawdown(replay.PortfolioHistory);
        var winRate = CalculateWinRate(returns);
        var pbo = CalculatePbo(returns);
        var dsr = CalculateDailySharePercentile(returns);

        var metrics = new ShadowRunMetrics(
            TotalReturn: totalReturn,
            SharpeRatio: sharpeRatio,
            CalmarRatio: calmarRatio,
            MaximumDrawdown: maxDrawdown,
            WinRate: winRate,
            ProbOfBacktestOverfit: pbo,
            DailySharePercentile: dsr,
            TradingDays: returns.Count);

        _logger.LogInformation(
            "Metrics calculated: Return={Return:P}, Sharpe={Sharpe:F2}, PBO={Pbo:P}, DSR={Dsr:P}",
            metrics.TotalReturn,
            metrics.SharpeRatio,
            metrics.ProbOfBacktestOverfit,
            metrics.DailySharePercentile);

        return metrics;
    }

    private decimal CalculateTotalReturn(IReadOnlyList<ReplayEngine.Portfolio> history)
    {
        if (history.Count == 0) return 0m;
        var initialValue = history[0].TotalValue;
        var finalValue = history[^1].TotalValue;
        return (finalValue - initialValue) / initialValue;
    }

    private decimal CalculateSharpeRatio(List<(DateOnly Date, decimal Return)> dailyReturns)
    {
        if (dailyReturns.Count < 2) return 0m;

        var mean = dailyReturns.Average(r => r.Return);
        // Population variance: the mean of squared deviations divides by N, not N - 1.
        var variance = dailyReturns.Average(r => (r.Return - mean) * (r.Return - mean));
        var stdDev = (decimal)Math.Sqrt((double)variance);

        if (stdDev == 0) return 0m;

        var dailyRiskFreeRate = RiskFreeRate / TradingDaysPerYear;

        // The annual risk-free rate is spread evenly over trading days, so 0.02 / 252 is about
        // 0.0000794 per day. The daily ratio is then scaled by sqrt(252), about 15.87.
        return ((mean - dailyRiskFreeRate) / stdDev) * (decimal)Math.Sqrt(TradingDaysPerYear);
    }

    private decimal CalculateCalmarRatio(
        decimal totalReturn,
        List<(DateOnly Date, decimal Return)> dailyReturns)
    {
        // The drawdown here is rebuilt from compounded daily returns, not taken from the portfolio
        // history. With no returns it is 0, which returns early before the division by the day
        // count.
        var maxDrawdown = CalculateMaxDrawdownFromReturns(dailyReturns);
        if (maxDrawdown == 0) return 0m;

        // Total return is scaled linearly to a year. For example, 0.10 over 126 days gives 0.20,
        // and a drawdown of 0.10 then gives a ratio of 2.0.
        var normalizedReturn = totalReturn * (TradingDaysPerYear / (decimal)dailyReturns.Count);
        return normalizedReturn / Math.Abs(maxDrawdown);
    }

    private decimal CalculateMaxDrawdown(IReadOnlyList<ReplayEngine.Portfolio> history)
    {
        if (history.Count == 0) return 0m;

        var runningMax = history[0].TotalValue;
        var maxDrawdown = 0m;

        foreach (var p in history)
        {
            if (p.TotalValue > runningMax)
                runningMax = p.TotalValue;

            // For values 100, 120, 90 and 130, the running maximum is 120 when the value is 90.
            // That gives -0.25, and 0.25 is returned as a positive fraction.
            var dd = (p.TotalValue - runningMax) / runningMax;
            if (dd < maxDrawdown)
                maxDrawdown = dd;
        }

        return Math.Abs(maxDrawdown);
    }

    private decimal CalculateMaxDrawdownFromReturns(List<(DateOnly Date, decimal Return)> dailyReturns)
    {
        if (dailyReturns.Count == 0) return 0m;

        var runningValue = 1m;
        var runningMax = 1m;
        var maxDrawdown = 0m;

        foreach (var r in dailyReturns)
        {
            // The returns are compounded from 1. For example, +0.10 then -0.20 gives 1.10 and then
            // 0.88, a drawdown of 0.2.
            runningValue *= (1 + r.Return);
            if (runningValue > runningMax)
                runningMax = runningValue;

            var dd = (runningValue - runningMax) / runningMax;
            if (dd < maxDrawdown)
                maxDrawdown = dd;
        }

        return Math.Abs(maxDrawdown);
    }

    private decimal CalculateWinRate(List<(DateOnly Date, decimal Return)> dailyReturns)
    {
        if (dailyReturns.Count == 0) return 0m;
        // Days with exactly zero return count as non-wins.
        var wins = dailyReturns.Count(r => r.Return > 0);
        return (decimal)wins / dailyReturns.Count;
    }

    private decimal CalculatePbo(List<(DateOnly Date, decimal Return)> dailyReturns)
    {
        // Below 504 days, two years of 252, the neutral value 0.5 is returned without computing
        // anything.
        if (dailyReturns.Count < 504) return 0.5m;

        // With an odd count, the extra day goes to the second half: 505 days split into 252 and
        // 253.
        var halfPoint = dailyReturns.Count / 2;
        var firstHalfSharpe = CalculateSharpeRatio(dailyReturns.Take(halfPoint).ToList());
        var secondHalfSharpe = CalculateSharpeRatio(dailyReturns.Skip(halfPoint).ToList());

        if (firstHalfSharpe == 0) return 0.5m;

        // The fall from the first half's Sharpe, relative to its size: first half 2.0 and second
        // 1.0 give 0.5; a second half at least as good gives 0, and a fall of the whole size or
        // more clamps to 1.
        var pbo = Math.Max(0m, (firstHalfSharpe - secondHalfSharpe) / Math.Abs(firstHalfSharpe));

        return Math.Min(1m, pbo);
    }

    private decimal CalculateDailySharePercentile(List<(DateOnly Date, decimal Return)> dailyReturns)
    {
        if (dailyReturns.Count == 0) return 0m;

        var sharpe = CalculateSharpeRatio(dailyReturns);

        // The annualised Sharpe is mapped onto fixed bands. For example, a Sharpe of 1.2 falls
        // below 1.5 and gives 0.80.
        if (sharpe < 0) return 0.05m;
        if (sharpe < 0.5m) return 0.30m;
        if (sharpe < 1.0m) return 0.60m;
        if (sharpe < 1.5m) return 0.80m;
        if (sharpe < 2.0m) return 0.95m;

        return 0.99m;
    }
}
