namespace ObleNor.Host.Features.Portfolio;

/// <summary>
/// Stress test result for a scenario.
/// </summary>
public record StressResultDto(
    string Scenario,
    decimal PortfolioLossPercent,
    decimal StressedVAR);
