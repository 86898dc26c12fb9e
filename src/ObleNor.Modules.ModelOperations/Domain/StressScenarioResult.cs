using System.Collections.Generic;

namespace ObleNor.Modules.ModelOperations.Domain;

/// <summary>
/// Aggregated results of an applied stress scenario against the portfolio.
/// </summary>
public record StressScenarioResult(
    string ScenarioId,
    decimal BaselinePortfolioValue,
    decimal StressedPortfolioValue,
    decimal PortfolioLoss,
    decimal PortfolioLossPercent,
    List<StressedPosition> PositionResults,
    StressedPosition WorstPosition,
    decimal BaselineVAR,     // Normal VaR
    decimal StressedVAR       // Stressed VaR
);

/// <summary>
/// Outcome of one position under a stress scenario. As a record it compares by value, so positions
/// with identical fields count as equal.
/// </summary>
public record StressedPosition(
    string Symbol,
    decimal BaselinePrice,
    decimal StressedPrice,
    decimal Quantity,
    decimal BaselineValue,
    decimal StressedValue,
    decimal Loss,
    decimal LossPercent
);
