using System.Text.Json.Serialization;

namespace ObleNor.Modules.ModelOperations.ShadowRun;

/// <summary>
/// Value Object chứa toàn bộ metrics đánh giá chiến thuật trong giai đoạn Shadow Run.
/// </summary>
public sealed record ShadowRunMetrics(
    [property: JsonPropertyName("totalReturn")] decimal TotalReturn,
    [property: JsonPropertyName("sharpeRatio")] decimal SharpeRatio,
    [property: JsonPropertyName("calmurRatio")] decimal CalmarRatio,
    [property: JsonPropertyName("maximumDrawdown")] decimal MaximumDrawdown,
    [property: JsonPropertyName("winRate")] decimal WinRate,
    [property: JsonPropertyName("probOfBacktestOverfit")] decimal ProbOfBacktestOverfit,
    [property: JsonPropertyName("dailySharePercentile")] decimal DailySharePercentile,
    [property: JsonPropertyName("tradingDays")] int TradingDays);
