using Microsoft.Extensions.Logging;

namespace ObleNor.Modules.ModelOperations.SellDecision;

/// <summary>
/// DSR (Daily Sharpe Ratio) validator
/// </summary>
public class DsrValidator : IDsrValidator
{
    /// <summary>
    /// Passes when the metric is at least the threshold, so higher is better: 0.025 against 0.020
    /// passes, 0.015 fails, and a missing metric always fails.
    /// </summary>
    public (bool isValid, string? errorMessage) ValidateDsrMetric(decimal? metric, decimal threshold)
    {
        // Missing DSR metric fails validation
        if (metric is null)
            return (false, "DSR metric not yet available from Phase 1 evidence");

        if (metric >= threshold)
            return (true, $"DSR metric {metric:F4} >= threshold {threshold:F4}");

        return (false, $"DSR metric {metric:F4} < threshold {threshold:F4}. Daily Sharpe ratio insufficient.");
    }
}
