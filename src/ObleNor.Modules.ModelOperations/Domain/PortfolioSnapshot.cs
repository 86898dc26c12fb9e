namespace ObleNor.Modules.ModelOperations.Domain;

/// <summary>
/// One holding of a portfolio, priced at its market price.
/// </summary>
public sealed record Position(string Symbol, decimal Quantity, decimal MarketPrice);

/// <summary>
/// A portfolio's positions on one date with their priced total.
/// </summary>
public sealed record PortfolioSnapshot(
    Guid PortfolioId,
    DateOnly SnapshotDate,
    List<Position> Positions,
    decimal TotalMarketValue);

/// <summary>
/// A position's share of the portfolio, with its target and drift in percent.
/// </summary>
public sealed record WeightBreakdown(
    string Symbol,
    decimal Quantity,
    decimal MarketValue,
    decimal WeightPercent,
    decimal TargetPercent,
    decimal DriftPercent);

public sealed record TargetWeight(string Symbol, decimal TargetPercent);

public sealed record RebalanceAnalysis(
    List<WeightBreakdown> Breakdown,
    decimal WorstDriftPercent,
    bool NeedsRebalancing,
    List<string> TradesRequired);
