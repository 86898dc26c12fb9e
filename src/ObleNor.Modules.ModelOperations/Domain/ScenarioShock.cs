namespace ObleNor.Modules.ModelOperations.Domain;

/// <summary>
/// Represents a market-level stress event.
/// </summary>
public record ScenarioShock(string AssetClass, decimal PriceShockPercent, decimal VolatilityMultiplier = 1.0m);
