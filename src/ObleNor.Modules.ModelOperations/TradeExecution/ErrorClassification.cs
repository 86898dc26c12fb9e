namespace ObleNor.Modules.ModelOperations.TradeExecution;

/// <summary>
/// Classifies order execution errors to determine retry strategy
/// </summary>
public enum ErrorClassification
{
    /// <summary>Transient errors (network timeout, rate limit) - retry with exponential backoff</summary>
    Transient,

    /// <summary>Permanent errors (invalid order, insufficient funds) - mark FAILED, no retry</summary>
    Permanent,

    /// <summary>Liquidity errors (cannot fill at limit price) - escalate market order</summary>
    Liquidity
}
