namespace ObleNor.Modules.ModelOperations.Domain
{
    /// <summary>
    /// Represents a batch of market data ingested from HNX
    /// </summary>
    public record IngestionBatch(
        Guid BatchId,
        string DataSource,
        DateOnly FromDate,
        DateOnly ToDate,
        List<DailyPrice> Prices,
        List<MarketIndex> Indices,
        string CorrelationId);
}
