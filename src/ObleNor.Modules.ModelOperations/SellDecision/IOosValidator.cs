/*
 * Checks out-of-sample performance JSON against an optional baseline return, returning validity
 * and error text.
 */
namespace ObleNor.Modules.ModelOperations.SellDecision;

public interface IOosValidator
{
    (bool isValid, string? errorMessage) ValidateOosPerformance(
        string? oosPerformanceJson,
        decimal? baselineReturn);
}
