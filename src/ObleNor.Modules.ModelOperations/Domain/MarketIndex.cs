namespace ObleNor.Modules.ModelOperations.Domain
{
    /// <summary>
    /// Represents market index data (e.g., VN-Index, HNX-Index, UPCoM-Index)
    /// </summary>
    public record MarketIndex(
        Guid IndexId,
        string IndexCode,
        DateOnly TradingDate,
        decimal OpenValue,
        decimal HighValue,
        decimal LowValue,
        decimal CloseValue,
        decimal? ChangePercent,
        long? IndexVolume,
        DateTime PublishedAt,
        string DataSource);
}
