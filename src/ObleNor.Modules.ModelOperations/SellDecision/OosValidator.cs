using Microsoft.Extensions.Logging;

namespace ObleNor.Modules.ModelOperations.SellDecision;

/// <summary>
/// OOS (Out-of-Sample) validator
/// Requirement: OOS return >= baseline
/// </summary>
public class OosValidator : IOosValidator
{
    /// <summary>
    /// Checks an out-of-sample return held as text against a baseline; a missing input on either
    /// side fails first, before any parsing.
    /// </summary>
    public (bool isValid, string? errorMessage) ValidateOosPerformance(
        string? oosPerformanceJson,
        decimal? baselineReturn)
    {
        if (string.IsNullOrEmpty(oosPerformanceJson))
            return (false, "OOS performance data not yet available from Phase 1 evidence");

        if (baselineReturn is null)
            return (false, "Baseline return not defined for comparison");

        // decimal.TryParse reads the whole string as one number using the current culture. So
        // "0.05" against a baseline of 0 passes, while a JSON object or any text that is not a
        // bare number fails with the parse message.
        try
        {
            // Parse OOS return value
            if (!decimal.TryParse(oosPerformanceJson, out var oosReturn))
                return (false, "Failed to parse OOS performance JSON");

            if (oosReturn >= baselineReturn)
                return (true, $"OOS return {oosReturn:F4} >= baseline {baselineReturn:F4}");

            return (false, $"OOS return {oosReturn:F4} < baseline {baselineReturn:F4}. Model underperforms out-of-sample.");
        }
        catch (Exception ex)
        {
            return (false, "Error validating OOS performance: " + ex.Message);
        }
    }
}
