namespace ObleNor.Modules.ModelOperations.Domain;

/// <summary>
/// Domain policy for stress testing scenarios
/// Applies predefined price shocks to simulate extreme market conditions
/// Supports bull, bear, rate shock and volatility spike scenarios
/// </summary>
public static class StressTestingPolicy
{
    /// <summary>
    /// Apply scenario shock to current position via asset class mapping
    /// Derives each holding's price from market value and quantity and applies asset-class shock percentage
    /// </summary>
    /// <param name="currentPositions">User's current holdings with market values and quantities</param>
    /// <param name="shocks">Scenario-defined asset class shocks (e.g., Equities -30%, Bonds +15%)</param>
    /// <param name="getAssetClass">Function to map symbol → asset class category</param>
    /// <returns>Stressed positions with recalculated market values</returns>
    public static List<StressedPosition> ApplyScenarioShock(
        List<WeightBreakdown> currentPositions,
        List<ScenarioShock> shocks,
        Func<string, string> getAssetClass)
    {
        var stressedPositions = new List<StressedPosition>();

        // Only holdings with positive market value are stressed, so the lossPercent division never
        // has a zero denominator.
        foreach (var position in currentPositions.Where(p => p.MarketValue > 0))
        {
            // Determine asset class for this holding
            var assetClass = getAssetClass(position.Symbol);

            // Find applicable shock for this asset class
            var applicableShock = shocks.FirstOrDefault(s => s.AssetClass == assetClass)
                ?? shocks.First(); // Fallback to first shock

            // Calculate stressed price
            var shockMultiplier = 1 + applicableShock.PriceShockPercent;
            // Quantity is not checked before dividing, so a position with positive market value
            // and zero quantity throws DivideByZeroException.
            var currentPrice = position.MarketValue / position.Quantity;
            var stressedPrice = currentPrice * shockMultiplier;
            var stressedValue = position.Quantity * stressedPrice;
            var loss = stressedValue - position.MarketValue;
            // Stays negative for a drop. With a -20% shock, a value of 1000 gives a stressed value
            // of 800, a loss of -200 and -20 here.
            var lossPercent = (loss / position.MarketValue) * 100;

            // Stressed value and loss are rounded separately from the unrounded prices, so a
            // rounded price times quantity may differ slightly from the stored value.
            stressedPositions.Add(new StressedPosition(
                position.Symbol,
                Math.Round(currentPrice, 2),
                Math.Round(stressedPrice, 2),
                position.Quantity,
                position.MarketValue,
                Math.Round(stressedValue, 2),
                Math.Round(loss, 2),
                Math.Round(lossPercent, 2)
            ));
        }

        // Sort by loss (largest first)
        return stressedPositions.OrderBy(p => p.Loss).ToList();
    }

    /// <summary>
    /// Calculate stress scenario result with all metrics
    /// </summary>
    public static StressScenarioResult CalculateStressResult(
        string scenarioId,
        decimal baselinePortfolioValue,
        decimal baselineVAR,
        List<StressedPosition> stressedPositions)
    {
        if (stressedPositions.Count == 0)
        {
            // The empty placeholder keeps WorstPosition non-null for callers, and loss and VaR are
            // returned unchanged.
            var emptyPos = new StressedPosition("", 0, 0, 0, 0, 0, 0, 0);
            return new StressScenarioResult(
                scenarioId,
                baselinePortfolioValue,
                baselinePortfolioValue,
                0,
                0,
                new List<StressedPosition>(),
                emptyPos,
                baselineVAR,
                baselineVAR
            );
        }

        // Calculate stressed portfolio value
        var stressedPortfolioValue = stressedPositions.Sum(p => p.StressedValue);

        // Calculate loss
        var scenarioLoss = stressedPortfolioValue - baselinePortfolioValue;
        // Divides by the baseline value with no zero check, so a zero baseline throws when
        // positions exist.
        var scenarioLossPercent = (scenarioLoss / baselinePortfolioValue) * 100;

        // Find worst position (largest loss)
        var worstPosition = stressedPositions.FirstOrDefault() ?? stressedPositions.First();

        // Estimate stress VAR as baseline VAR scaled by loss ratio
        var lossRatio = Math.Abs(scenarioLossPercent) / 100;
        // Worked number: a 20% portfolio loss with a baseline VaR of 50 gives 50 + 0.2 × 50 = 60.
        // A gain of the same size raises VaR by the same amount, because the absolute value is
        // used.
        var stressedVaR = baselineVAR + (lossRatio * baselineVAR);

        return new StressScenarioResult(
            scenarioId,
            baselinePortfolioValue,
            Math.Round(stressedPortfolioValue, 2),
            Math.Round(scenarioLoss, 2),
            Math.Round(scenarioLossPercent, 2),
            stressedPositions,
            worstPosition,
            baselineVAR,
            Math.Round(stressedVaR, 2)
        );
    }

    /// <summary>
    /// Get bull scenario shocks (+15% equities, flat bonds, +10% alternatives)
    /// </summary>
    public static List<ScenarioShock> GetBullScenario()
    {
        return new List<ScenarioShock>
        {
            new("Equities", 0.15m, 0.8m),
            new("Bonds", 0m, 0.7m),
            new("Alternatives", 0.10m, 0.9m),
        };
    }

    /// <summary>
    /// Get bear scenario shocks (-20% equities, +1.5% bonds, -15% alternatives)
    /// </summary>
    public static List<ScenarioShock> GetBearScenario()
    {
        return new List<ScenarioShock>
        {
            new("Equities", -0.20m, 1.5m),
            new("Bonds", 0.015m, 1.2m),
            new("Alternatives", -0.15m, 1.3m),
        };
    }

    /// <summary>
    /// Get hypothetical rate shock scenario shocks
    /// </summary>
    public static List<ScenarioShock> GetRateShockScenario()
    {
        return new List<ScenarioShock>
        {
            new("Equities", -0.08m, 1.1m),
            new("Bonds", 0.020m, 1.0m),
            new("Alternatives", -0.05m, 0.95m),
        };
    }

    /// <summary>
    /// Get volatility spike scenario shocks
    /// </summary>
    public static List<ScenarioShock> GetVolSpikeScenario()
    {
        return new List<ScenarioShock>
        {
            new("Equities", -0.10m, 5.0m), // 5x volatility multiplier
            new("Bonds", 0.005m, 2.0m),
            new("Alternatives", -0.08m, 3.0m),
        };
    }

    /// <summary>
    /// Classify stress scenario severity level based on portfolio loss
    /// </summary>
    public static string ClassifySeverity(decimal lossPercent)
    {
        // Gains and losses are rated by magnitude alike. Each threshold is an exclusive upper
        // bound, so exactly 5 counts as Moderate.
        var absoluteLoss = Math.Abs(lossPercent);

        if (absoluteLoss < 5m)
            return "Mild";

        if (absoluteLoss < 10m)
            return "Moderate";

        if (absoluteLoss < 20m)
            return "Severe";

        return "Extreme"; // Loss ≥ 20%
    }

    /// <summary>
    /// Check concentration risk (losses driven by few holdings)
    /// </summary>
    public static bool IsConcentrationDriven(List<StressedPosition> positions)
    {
        if (positions.Count == 0)
            return false;

        var totalLoss = positions.Sum(p => Math.Abs(p.Loss));

        if (totalLoss == 0)
            return false;

        // Assumes the list is ordered by loss as ApplyScenarioShock returns it, with the most
        // negative first. Any other order makes this measure the first five entries rather than
        // the largest.
        var top5Loss = positions.Take(5).Sum(p => Math.Abs(p.Loss));
        var top5Percent = top5Loss / totalLoss;

        // The comparison is strictly greater, so exactly 70% is not concentration-driven. Five or
        // fewer positions always give 100% and return true.
        return top5Percent > 0.70m; // Top 5 account for >70% of total loss
    }

    /// <summary>
    /// Validate scenario inputs (reasonable shock magnitudes)
    /// </summary>
    public static (bool IsValid, List<string> Errors) ValidateScenario(List<ScenarioShock> shocks)
    {
        var errors = new List<string>();

        if (!shocks.Any())
            errors.Add("Scenario must have at least one shock");

        // Shocks are fractions, so the bounds are -100% and +100%. A -1.0 shock, which wipes out
        // value, is still accepted.
        foreach (var shock in shocks.Where(s => s.PriceShockPercent < -1.0m || s.PriceShockPercent > 1.0m))
        {
            // The P format multiplies by 100, so -0.2 prints as a percentage near -20%.
            errors.Add($"Extreme price shock: {shock.AssetClass} {shock.PriceShockPercent:P}");
        }

        // Zero and negative multipliers are rejected, while 10 itself is allowed.
        foreach (var shock in shocks.Where(s => s.VolatilityMultiplier <= 0 || s.VolatilityMultiplier > 10))
        {
            errors.Add($"Invalid volatility multiplier: {shock.AssetClass} {shock.VolatilityMultiplier}x");
        }

        return (errors.Count == 0, errors);
    }

    /// <summary>
    /// Generate summary of stress scenario impact
    /// </summary>
    public static string SummarizeStressResult(StressScenarioResult result)
    {
        var summary = $"Scenario: {result.ScenarioId}\n";
        summary += $"Portfolio Loss: ${result.PortfolioLoss:N2} ({result.PortfolioLossPercent:N2}%)\n";

        if (result.WorstPosition != null)
        {
            summary += $"Worst Position: {result.WorstPosition.Symbol} loses ${Math.Abs(result.WorstPosition.Loss):N2}\n";
        }

        // Positive whenever the stressed VaR exceeds the baseline. It is zero for the
        // empty-position result.
        summary += $"Stress VAR Change: ${result.StressedVAR - result.BaselineVAR:N2}";

        return summary;
    }
}
