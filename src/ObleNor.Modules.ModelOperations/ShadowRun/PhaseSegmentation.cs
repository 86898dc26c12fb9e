/*
 * Splits a series of daily returns into market-regime buckets and computes metrics for each.
 * Segment compounds the returns into a price path, hands it to RegimeClassifier, groups each
 * return under its date's regime and passes every bucket to PhaseMetricsCalculator.
 */
namespace ObleNor.Modules.ModelOperations.ShadowRun;


public sealed class PhaseSegmentation
{
    public static PhaseBreakdownDto Segment(List<(DateOnly Date, decimal DailyReturn)> dailyReturns)
    {
        if (dailyReturns.Count == 0)
        {
            return new PhaseBreakdownDto(EmptyMetrics(), EmptyMetrics(), EmptyMetrics(), EmptyMetrics());
        }

        // Classify regime on the window's price path, compounded from 100 by the daily returns
        var level = 100m;
        // Mutating level inside Select works because ToList enumerates in order: returns 0.01 then
        // 0.02 give prices 101 and 103.02, a 3.02% rise that the classifier labels Bull.
        var regimeList = RegimeClassifier.Classify(dailyReturns.Select(dr => (dr.Date, level *= 1 + dr.DailyReturn)).ToList());

        var returnsByRegime = new Dictionary<MarketRegime, List<decimal>>();
        // Classify yields one entry per price in input order, so index i pairs each return with
        // its regime.
        for (int i = 0; i < dailyReturns.Count; i++)
        {
            var regime = regimeList[i].Regime;
            if (!returnsByRegime.ContainsKey(regime))
            {
                returnsByRegime[regime] = new();
            }
            returnsByRegime[regime].Add(dailyReturns[i].DailyReturn);
        }

        // A regime with no returns still gets an empty list, so all four slots are always filled.
        return new PhaseBreakdownDto(
            PhaseMetricsCalculator.Calculate(returnsByRegime.TryGetValue(MarketRegime.Bull, out var bull) ? bull : new()),
            PhaseMetricsCalculator.Calculate(returnsByRegime.TryGetValue(MarketRegime.Bear, out var bear) ? bear : new()),
            PhaseMetricsCalculator.Calculate(returnsByRegime.TryGetValue(MarketRegime.Sideways, out var sideways) ? sideways : new()),
            PhaseMetricsCalculator.Calculate(returnsByRegime.TryGetValue(MarketRegime.HighVolatility, out var high) ? high : new()));
    }

    private static PhaseMetricsDto EmptyMetrics()
        => new(0, 0m, 0m, 0m, 0m);
}
