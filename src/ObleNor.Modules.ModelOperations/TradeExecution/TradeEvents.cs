namespace ObleNor.Modules.ModelOperations.TradeExecution;

/// <summary>
/// Event emitted when a trade is submitted to KIS
/// </summary>
public class TradeSubmittedEvent
{
    public Guid TradeId { get; set; }
    public Guid SellDecisionId { get; set; }
    public string KisOrderId { get; set; } = string.Empty;
    public int Quantity { get; set; }
    public Guid CorrelationId { get; set; }
}

/// <summary>
/// Event emitted when a trade is fully filled
/// </summary>
public class TradeFilledEvent
{
    public Guid TradeId { get; set; }
    public int ExecutedQuantity { get; set; }
    public decimal UnitPrice { get; set; }
    public Guid CorrelationId { get; set; }
}

/// <summary>
/// Event emitted when a trade settlement is confirmed
/// </summary>
public class TradeSettledEvent
{
    public Guid TradeId { get; set; }
    public decimal NetProceeds { get; set; }
    public Guid CorrelationId { get; set; }
}
