namespace ObleNor.Modules.ModelOperations.ShadowRun;

/// <summary>
/// Phase breakdown — performance metrics segmented by market regime.
/// </summary>
public record PhaseBreakdownDto(PhaseMetricsDto BullMarket, PhaseMetricsDto BearMarket, PhaseMetricsDto Sideways, PhaseMetricsDto HighVolatility);
