namespace ObleNor.Host.Features.Portfolio;

/// <summary>
/// Aggregated stress test data for a scenario.
/// </summary>
public record StressAggregateData(
    string Scenario,
    decimal PortfolioLossPercent,
    decimal StressedVAR);
