namespace ObleNor.Modules.ModelOperations.Domain
{
    /// <summary>
    /// Represents daily OHLCV data for a stock symbol
    /// </summary>
    public record DailyPrice(
        Guid PriceId,
        string Symbol,
        DateOnly TradingDate,
        decimal OpenPrice,
        decimal HighPrice,
        decimal LowPrice,
        decimal ClosePrice,
        long Volume,
        DateTime PublishedAt, // UTC timestamp when data was fetched
        int Revision,
        string DataSource,
        string CorrelationId);
}
