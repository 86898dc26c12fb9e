using Microsoft.Extensions.Logging;

namespace ObleNor.Modules.ModelOperations.SellDecision;

/// <summary>
/// PBO score validator
/// </summary>
public class PboValidator : IPboValidator
{
    /// <summary>
    /// Passes when the score is at most the threshold, so lower is better: 0.40 against 0.50
    /// passes, 0.60 fails, and a null score always fails.
    /// </summary>
    public (bool isValid, string? errorMessage) ValidatePboScore(decimal? score, decimal threshold)
    {
        // Missing PBO score fails validation
        if (score is null)
            return (false, "PBO score not yet available from Phase 1 evidence");

        if (score <= threshold)
            return (true, $"PBO score {score:F4} <= threshold {threshold:F4}");

        return (false, $"PBO score {score:F4} > threshold {threshold:F4}. Backtest overfit risk too high.");
    }
}
