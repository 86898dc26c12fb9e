namespace ObleNor.Host.Features.Portfolio;

/// <summary>
/// Stress test result for a scenario.
/// </summary>
public record StressResultDto08(
    string Scenario,
    decimal PortfolioLossPercent,
    decimal StressedVAR);
