namespace ObleNor.Modules.ModelOperations.ShadowRun;


public sealed class RegimeClassifier
{
    /// <summary>
    /// Classify each date into a market regime based on the cumulative return
    /// from the first to the last price of the series:
    /// - Cumulative return &gt; +2% → Bull
    /// - Cumulative return &lt; -2% → Bear
    /// - Else → Sideways
    /// Every date receives the same regime.
    /// </summary>
    public static List<(DateOnly Date, MarketRegime Regime)> Classify(List<(DateOnly Date, decimal Price)> prices)
    {
        // An empty series gets an empty list, so no First or Last call is made on it.
        if (prices.Count == 0)
        {
            return new();
        }

        var results = new List<(DateOnly, MarketRegime)>();
        var cumulativeReturns = prices.Select(p => p.Price).ToList();
        var baseline = cumulativeReturns.First();
        // Example: 100 to 103 gives 0.03, which is Bull. A first price of 0 makes this decimal
        // division throw DivideByZeroException.
        var series = (cumulativeReturns.Last() - baseline) / baseline; // fraction change

        MarketRegime regime;

        // Simple regime classification based on cumulative return
        if (series > BullThreshold)
        {
            regime = MarketRegime.Bull;
        }
        else if (series < BearThreshold)
        {
            regime = MarketRegime.Bear;
        }
        else
        {
            regime = MarketRegime.Sideways;
        }

        // One entry per input date, in input order.
        foreach (var (date, _) in prices)
        {
            results.Add((date, regime));
        }

        return results;
    }

    private const decimal BullThreshold = 0.02m;      // +2%
    private const decimal BearThreshold = -0.02m;     // -2%
    private const decimal SidewaysBand = 0.03m;       // 3%
}
