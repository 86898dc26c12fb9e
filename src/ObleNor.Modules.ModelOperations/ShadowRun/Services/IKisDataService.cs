using System.Net.Http;
namespace ObleNor.Modules.ModelOperations.ShadowRun.Services;
/// <summary>
/// Provides market data and trading execution via KIS (Korea Investment Securities) API
/// </summary>
public interface IKisDataService
{
    /// <summary>
    /// Fetch recent trading orders for an account
    /// </summary>
    Task<IReadOnlyList<OrderItem>> GetTradingOrdersAsync(
        string accountNumber,
        DateOnly startDate,
        DateOnly endDate,
        CancellationToken cancellationToken);
    /// <summary>
    /// Get current portfolio holdings
    /// </summary>
    Task<IReadOnlyList<PositionItem>> GetPortfolioHoldingsAsync(
        string accountNumber,
        CancellationToken cancellationToken);
    /// <summary>
    /// Execute a trading order
    /// </summary>
    Task<OrderExecutionResult> ExecuteOrderAsync(
        string accountNumber,
        OrderRequest request,
        CancellationToken cancellationToken);
}
/// <summary>
/// Represents a single trading order from KIS API
/// </summary>
public record OrderItem(
    string orderId,
    string ticker,
    string side,
    int quantity,
    decimal price,
    DateOnly executedDate,
    string status);
/// <summary>
/// Represents current portfolio position for a ticker
/// </summary>
public record PositionItem(
    string ticker,
    int quantity,
    decimal currentPrice,
    decimal totalValue,
    DateOnly asOfDate);
/// <summary>
/// Request to execute a trading order
/// </summary>
public record OrderRequest(
    string ticker,
    string side,
    int quantity);
/// <summary>
/// Result from order execution attempt
/// </summary>
public record OrderExecutionResult(
    bool success,
    string orderId,
    string? errorMessage);
