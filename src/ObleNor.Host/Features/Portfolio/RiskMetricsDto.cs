namespace ObleNor.Host.Features.Portfolio;

/// <summary>
/// Risk metrics of a portfolio.
/// </summary>
public record RiskMetricsDto(
    decimal VAR95,
    decimal SharpeRatio,
    decimal SortinoRatio,
    decimal VolatilityPercent,
    decimal TopFivePercent,
    decimal MaxPositionPercent);
