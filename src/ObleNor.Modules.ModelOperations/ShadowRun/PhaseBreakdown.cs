using System.Text.Json.Serialization;

namespace ObleNor.Modules.ModelOperations.ShadowRun;

/// <summary>
/// Value Object chứa phân tích chi tiết hiệu suất theo từng giai đoạn thị trường.
/// (BRD §8.2 MLOps: phân tích Bull/Bear/Sideways/High Volatility)
/// </summary>
public sealed record PhaseBreakdown(
    [property: JsonPropertyName("bullMarket")] PhaseMetrics BullMarket,
    [property: JsonPropertyName("bearMarket")] PhaseMetrics BearMarket,
    [property: JsonPropertyName("sideways")] PhaseMetrics Sideways,
    [property: JsonPropertyName("highVolatility")] PhaseMetrics HighVolatility);

/// <summary>
/// Metrics cho từng giai đoạn cụ thể (VD: Bull Market).
/// </summary>
public sealed record PhaseMetrics(
    [property: JsonPropertyName("tradingDays")] int TradingDays,
    [property: JsonPropertyName("return")] decimal Return,
    [property: JsonPropertyName("sharpe")] decimal Sharpe,
    [property: JsonPropertyName("winRate")] decimal WinRate,
    [property: JsonPropertyName("maxDrawdown")] decimal MaxDrawdown);
