/*
 * Checks an optional DSR metric against a threshold, returning validity and error text.
 */
namespace ObleNor.Modules.ModelOperations.SellDecision;

public interface IDsrValidator
{
    (bool isValid, string? errorMessage) ValidateDsrMetric(
        decimal? metric,
        decimal threshold);
}
