namespace ObleNor.Modules.ModelOperations.TradeExecution;

/// <summary>
/// Command to submit a new trade (sell order) at a limit price.
/// </summary>
public class SubmitTradeCommand
{
    public Guid SellDecisionId { get; set; }
    public int Quantity { get; set; }
    /// <summary>
    /// As a limit order, it should not fill below this price.
    /// </summary>
    public decimal LimitPrice { get; set; }
    public Guid CorrelationId { get; set; }
}
