using static ObleNor.Modules.ModelOperations.ShadowRun.ReplayEngine;

namespace ObleNor.Modules.ModelOperations.ShadowRun;

/// <summary>
/// Phân tích FalseExit: signal Exit/Sell rồi trong 60 ngày có tín hiệu Buy/Hold lại
///   Denominator: tổng số exit orders
///   Numerator: số exit có re-entry signal
///   FalseExitRate = Numerator / Denominator
/// </summary>
public sealed class FalseExitAnalyzer
{
    /// <summary>
    /// Re-entry counts only for signals strictly after the filled date and at most 60 calendar days
    /// later.
    /// </summary>
    private const int ReentryWindowDays = 60;

    /// <summary>
    /// Empty orders yield zero counts and a zero rate; portfolio history is not read.
    /// </summary>
    public static FalseExitMetrics Analyze(
        IReadOnlyList<Order> orders,
        IReadOnlyList<Signal> signals,
        IReadOnlyList<Portfolio> portfolioHistory)
    {
        var exitOrders = orders.Where(o => o.Action == SignalAction.Exit || o.Action == SignalAction.Sell).ToList();
        var totalExits = exitOrders.Count;

        var falseExitCount = 0;
        var exitWithReentryCount = 0;
        var totalReentryDays = 0;

        foreach (var exit in exitOrders)
        {
            // Exits never filled stay in the denominator but can never count as false exits.
            if (exit.FilledDate is null) continue;

            // Tìm re-entry signal (Buy/Hold) trong 60 ngày sau exit filled date
            var reentrySignals = signals
                .Where(s => s.Date > exit.FilledDate.Value &&
                            s.Date <= exit.FilledDate.Value.AddDays(ReentryWindowDays) &&
                            s.Action is SignalAction.Buy or SignalAction.Hold)
                .ToList();

            // Both lists must be in date order, since the first match is treated as the earliest
            // re-entry.
            if (reentrySignals.Count == 0)
                continue; // ExitCorrect — không tính vào FalseExit

            exitWithReentryCount++;
            falseExitCount++;

            // Tính số ngày từ exit đến re-entry signal đầu tiên
            var reentryDate = reentrySignals.First().Date;
            // Both dates are converted at midnight, so the difference is whole calendar days.
            var daysToReentry = (reentryDate.ToDateTime(TimeOnly.MinValue) -
                                exit.FilledDate.Value.ToDateTime(TimeOnly.MinValue)).Days;
            totalReentryDays += Math.Max(0, daysToReentry);
        }

        var falseExitRate = totalExits > 0
            ? (decimal)falseExitCount / totalExits
            : 0m;

        // Integer division truncates, e.g. 25 total days over 2 exits gives 12.
        var avgReentryDay = exitWithReentryCount > 0
            ? totalReentryDays / exitWithReentryCount
            : 0;

        // Every exit followed by a re-entry signal is both a false exit and a re-entry, so the
        // re-entry share of all exits is the false-exit rate.
        return new FalseExitMetrics(
            FalseExitCount: falseExitCount,
            ReentryCount: exitWithReentryCount,
            ReentrySuccessCount: exitWithReentryCount,
            ReentrySuccessRate: falseExitRate,
            AverageDaysOutOfPosition: avgReentryDay);
    }
}
