/*
 * Checks an optional PBO score against a threshold, returning validity and error text.
 */
namespace ObleNor.Modules.ModelOperations.SellDecision;

public interface IPboValidator
{
    (bool isValid, string? errorMessage) ValidatePboScore(
        decimal? score,
        decimal threshold);
}
