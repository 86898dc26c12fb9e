/*
 * Holds one market-data import request as JSON-named properties; both constructors leave
 * Parameters non-null and give each Guid a value.
 */
using System.Text.Json.Serialization;

namespace ObleNor.Modules.ModelOperations.ShadowRun.Features.ImportMarketData;

/// <summary>Seedwork-conformant command to import market data from external sources.</summary>
public class ImportMarketDataCommand
{
    [JsonPropertyName("apiName")]
    public string ApiName { get; set; } = "";

    [JsonPropertyName("importDate")]
    public DateOnly ImportDate { get; set; }

    [JsonPropertyName("parameters")]
    public Dictionary<string, string> Parameters { get; set; } = [];

    /// <summary>
    /// Each new instance draws a fresh Guid, and deserialization keeps it when the payload omits
    /// idempotencyKey, so two such payloads get different keys.
    /// </summary>
    [JsonPropertyName("idempotencyKey")]
    public Guid IdempotencyKey { get; set; } = Guid.NewGuid();

    [JsonPropertyName("correlationId")]
    public Guid CorrelationId { get; set; } = Guid.NewGuid();

    [JsonPropertyName("retryCount")]
    public int RetryCount { get; set; } = 0;

    /// <summary>Default constructor for JSON deserialization.</summary>
    public ImportMarketDataCommand() { }

    /// <summary>Constructor for programmatic creation.</summary>
    public ImportMarketDataCommand(string apiName, DateOnly importDate, Dictionary<string, string>? parameters = null, Guid? idempotencyKey = null, Guid? correlationId = null)
    {
        ApiName = apiName;
        ImportDate = importDate;
        Parameters = parameters ?? [];
        // A null argument gets a new Guid rather than Guid.Empty; RetryCount is not set here and
        // stays 0.
        IdempotencyKey = idempotencyKey ?? Guid.NewGuid();
        CorrelationId = correlationId ?? Guid.NewGuid();
    }
}
