using System.Text.Json;

namespace ObleNor.Modules.ModelOperations.TradeExecution;

/// <summary>
/// KIS trade execution exception with classification.
/// Used by consumer to determine retry vs permanent failure.
/// </summary>
public class KisTradeExecutionException(
    string message,
    ErrorClassification classification,
    JsonElement? kisResponse = null) : Exception(message)
{
    /// <summary>
    /// The consumer reads this to choose between retrying and failing permanently.
    /// </summary>
    public ErrorClassification Classification { get; set; } = classification;
    /// <summary>
    /// Null when no KIS response was supplied.
    /// </summary>
    public JsonElement? KisResponse { get; set; } = kisResponse;
}
