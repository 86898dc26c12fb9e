using Microsoft.Extensions.Logging;

namespace ObleNor.Modules.ModelOperations.ShadowRun;

/// <summary>
/// Runs a trading model's algo across historical sessions to compute portfolio performance.
/// Executes algo per session over the supplied historical data and updates simulated portfolio state.
/// </summary>
public sealed class ReplayEngine
{
    private readonly ILogger<ReplayEngine> _logger;

    public ReplayEngine(ILogger<ReplayEngine> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Replay a model across historical sessions and compute portfolio performance.
    /// </summary>
    public async Task<ReplayResult> ReplayAsync(
        Guid modelId,
        IReadOnlyList<DataBackfiller.OhlcvBar> ohlcvBars,
        IReadOnlyList<DataBackfiller.FeeScheduleEntry> feeSchedule,
        decimal initialCashBalance,
        IReadOnlyList<DateOnly> tradingSessions,
        CancellationToken cancellationToken)
    {
        _logger.LogInformation(
            "Replaying model {ModelId} across {TradingDays} sessions, initial cash: {CashBalance:C}",
            modelId,
            tradingSessions.Count,
            initialCashBalance);

        var portfolioHistory = new List<Portfolio>();
        var signals = new List<Signal>();
        var orders = new List<Order>();
        var dailyReturns = new List<(DateOnly, decimal)>();

        // Indexing the first session means the list must hold at least one date; an empty list
        // throws here. AsOfDate and TotalValue are overwritten at the end of every session.
        var currentPortfolio = new Portfolio(
            tradingSessions[0],
            new Dictionary<string, long>(),
            initialCashBalance,
            initialCashBalance);

        // Seeding with the starting cash makes the first session's return relative to the initial
        // balance.
        decimal previousPortfolioValue = initialCashBalance;

        foreach (var session in tradingSessions)
        {
            // Checked once per session, so a cancelled replay throws and returns no partial
            // result.
            cancellationToken.ThrowIfCancellationRequested();

            // The fee schedule entry in force on this session; none means no fees.
            var fee = feeSchedule.LastOrDefault(f => f.EffectiveDate <= session);

            // Step 1: Generate signals
            var sessionSignals = await GenerateSignalsAsync(modelId, session, ohlcvBars, cancellationToken);
            signals.AddRange(sessionSignals);

            // Step 2: Create orders from signals
            var sessionOrders = sessionSignals
                .Select(s => new Order(
                    Guid.NewGuid(),
                    session,
                    session,
                    s.Ticker,
                    s.Action,
                    100, // Quantity (simplified)
                    GetClosePrice(session, s.Ticker, ohlcvBars),
                    GetClosePrice(session, s.Ticker, ohlcvBars)))
                .ToList();
            orders.AddRange(sessionOrders);

            // Step 3: Update portfolio state based on fills
            foreach (var order in sessionOrders)
            {
                if (order.FilledPrice.HasValue)
                {
                    // Fill value is quantity times that session's close, e.g. 100 shares at 42.50
                    // give 4,250; commission is charged on every fill and tax on sells.
                    var orderValue = order.Quantity * order.FilledPrice.Value;

                    // Hold has no case, so Hold orders are recorded but change neither holdings
                    // nor cash.
                    switch (order.Action)
                    {
                        case SignalAction.Buy:
                            {
                                var positions = currentPortfolio.Positions;
                                positions.TryGetValue(order.Ticker, out long bqty);
                                positions[order.Ticker] = bqty + order.Quantity;
                                currentPortfolio = currentPortfolio with { CashBalance = currentPortfolio.CashBalance - orderValue * (1 + (fee?.CommissionRate ?? 0m)) };
                                break;
                            }
                        case SignalAction.Sell:
                        case SignalAction.Exit:
                            {
                                var positions = currentPortfolio.Positions;
                                positions.TryGetValue(order.Ticker, out long sqty);
                                // Only the shares held are sold and credited, so the position never
                                // goes negative when selling more than is held.
                                var soldQuantity = Math.Min(sqty, order.Quantity);
                                positions[order.Ticker] = sqty - soldQuantity;
                                currentPortfolio = currentPortfolio with { CashBalance = currentPortfolio.CashBalance
                                    + soldQuantity * order.FilledPrice.Value * (1 - (fee?.CommissionRate ?? 0m) - (fee?.TaxRate ?? 0m)) };
                                break;
                            }
                    }
                }
            }

            // Step 4: Calculate portfolio value
            var positionValues = currentPortfolio.Positions
                .Sum(pos =>
                {
                    // Each holding is valued at this session's close; a ticker with no bar that
                    // day counts as zero.
                    var price = GetClosePrice(session, pos.Key, ohlcvBars);
                    return pos.Value * price;
                });

            var totalPortfolioValue = currentPortfolio.CashBalance + positionValues;
            currentPortfolio = currentPortfolio with { AsOfDate = session, TotalValue = totalPortfolioValue };
            // Each snapshot keeps its own copy of the holdings, which later sessions go on changing.
            portfolioHistory.Add(currentPortfolio with { Positions = new Dictionary<string, long>(currentPortfolio.Positions) });

            // Step 5: Calculate daily return
            var dailyReturn = previousPortfolioValue == 0m
                ? 0m
                : (totalPortfolioValue - previousPortfolioValue) / previousPortfolioValue;
            // For example, a previous value of 10,000 and a total of 10,250 give 0.025. A zero
            // previous value yields 0 rather than dividing by zero.
            dailyReturns.Add((session, dailyReturn));
            previousPortfolioValue = totalPortfolioValue;
        }

        _logger.LogInformation(
            "Replay complete: {PortfolioDays} snapshots, {SignalCount} signals, {OrderCount} orders",
            portfolioHistory.Count,
            signals.Count,
            orders.Count);

        return new ReplayResult(
            modelId,
            portfolioHistory.AsReadOnly(),
            signals.AsReadOnly(),
            orders.AsReadOnly(),
            dailyReturns.AsReadOnly());
    }

    /// <summary>
    /// Simulate algo execution for a single session.
    /// </summary>
    private async Task<List<Signal>> GenerateSignalsAsync(
        Guid modelId,
        DateOnly date,
        IReadOnlyList<DataBackfiller.OhlcvBar> bars,
        CancellationToken cancellationToken)
    {
        // Passing the token lets cancellation interrupt the wait instead of only being noticed at
        // the next session.
        await Task.Delay(10, cancellationToken); // Simulate async algo execution
        return new List<Signal>();
    }

    private static decimal GetClosePrice(DateOnly date, string ticker, IReadOnlyList<DataBackfiller.OhlcvBar> bars)
    {
        // A linear scan that takes the first bar matching both date and ticker, so later
        // duplicates are ignored. With no match the price is 0.
        var bar = bars.FirstOrDefault(b => b.Date == date && b.Ticker == ticker);
        return bar?.Close ?? 0m;
    }

    public record Signal(
        Guid SignalId,
        DateOnly Date,
        string Ticker,
        SignalAction Action,
        decimal Confidence,
        string Rationale);

    public record Order(
        Guid OrderId,
        DateOnly PlacedDate,
        DateOnly? FilledDate,
        string Ticker,
        SignalAction Action,
        long Quantity,
        decimal InitialPrice,
        decimal? FilledPrice);

    public record Portfolio(
        DateOnly AsOfDate,
        Dictionary<string, long> Positions,
        decimal CashBalance,
        decimal TotalValue);

    public enum SignalAction { Buy, Sell, Hold, Exit }
}
