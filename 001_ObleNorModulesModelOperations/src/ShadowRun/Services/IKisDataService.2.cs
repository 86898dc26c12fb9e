using ObleNor.Data;

namespace ObleNor.Modules.ModelOperations.ShadowRun.Services;

public interface IKisDataService
{
    Task<IReadOnlyList<OrderItem>> GetTradingOrdersAsync(string accountNumber, DateOnly startDate, DateOnly endDate, CancellationToken cancellationToken);
    Task<IReadOnlyList<PositionItem>> GetPortfolioHoldingsAsync(string accountNumber, CancellationToken cancellationToken);
    Task<OrderExecutionResult> ExecuteOrderAsync(string accountNumber, OrderRequest request, CancellationToken cancellationToken);
}
