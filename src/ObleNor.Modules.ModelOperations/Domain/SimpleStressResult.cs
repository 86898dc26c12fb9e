/*
 * Immutable record of a scenario's portfolio loss percentage and stressed VAR.
 */
namespace ObleNor.Modules.ModelOperations.Domain;

public sealed record SimpleStressResult(string Scenario, decimal PortfolioLossPercent, decimal StressedVAR);
