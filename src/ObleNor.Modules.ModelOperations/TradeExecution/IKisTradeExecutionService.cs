using System.Text.Json;

namespace ObleNor.Modules.ModelOperations.TradeExecution;

/// <summary>
/// Service abstraction for KIS order execution with retry and error classification
/// </summary>
public interface IKisTradeExecutionService
{
    /// <summary>
    /// Execute market sell order via KIS API with exponential backoff retry.
    /// Classifies errors: transient (retry), permanent (fail), liquidity (escalate).
    /// </summary>
    /// <param name="tradeId">Trade ID for correlation</param>
    /// <param name="quantity">Quantity to sell</param>
    /// <param name="limitPrice">Limit price (0 for market order)</param>
    /// <param name="correlationId">Request correlation ID</param>
    /// <param name="ct">Cancellation token</param>
    /// <returns>KIS order response with order_id and status</returns>
    Task<(string kisOrderId, JsonElement kisResponse)> ExecuteTradeAsync(
        Guid tradeId,
        int quantity,
        decimal limitPrice,
        Guid correlationId,
        CancellationToken ct = default);

    /// <summary>
    /// Get current status of a KIS order
    /// </summary>
    /// <param name="kisOrderId">KIS order ID</param>
    /// <param name="correlationId">Request correlation ID</param>
    /// <param name="ct">Cancellation token</param>
    /// <returns>Order status response</returns>
    Task<(string status, int filledQuantity, decimal filledPrice, JsonElement kisResponse)> GetOrderStatusAsync(
        string kisOrderId,
        Guid correlationId,
        CancellationToken ct = default);

    /// <summary>
    /// Cancel a pending KIS order
    /// </summary>
    /// <param name="kisOrderId">KIS order ID</param>
    /// <param name="reason">Cancellation reason</param>
    /// <param name="correlationId">Request correlation ID</param>
    /// <param name="ct">Cancellation token</param>
    /// <returns>Cancellation result</returns>
    Task<(bool success, JsonElement kisResponse)> CancelOrderAsync(
        string kisOrderId,
        string reason,
        Guid correlationId,
        CancellationToken ct = default);

    /// <summary>
    /// Confirm settlement of a KIS order (sync with KIS)
    /// </summary>
    /// <param name="kisOrderId">KIS order ID</param>
    /// <param name="correlationId">Request correlation ID</param>
    /// <param name="ct">Cancellation token</param>
    /// <returns>Settlement confirmation response</returns>
    Task<(bool success, JsonElement kisResponse)> ConfirmSettlementAsync(
        string kisOrderId,
        Guid correlationId,
        CancellationToken ct = default);
}
