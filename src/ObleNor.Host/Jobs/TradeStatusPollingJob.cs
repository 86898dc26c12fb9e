/*
 * Hangfire job that makes two passes over trades that have a KisOrderId. First it loads trades in
 * the Submitted, Pending and PartiallyFilled statuses and sends each one to
 * PollTradeStatusHandler. Then it loads FullyFilled trades and sends each one to
 * ConfirmSettlementHandler. A failure on one trade is logged and skipped, so the other trades
 * still run. Each pass logs how many handler calls succeeded.
 */
using ObleNor.Modules.ModelOperations.TradeExecution;
using Microsoft.Extensions.Logging;

namespace ObleNor.Host.Jobs;

public sealed class TradeStatusPollingJob
{
    /// <summary>
    /// Statuses are queried in this order, one database call each.
    /// </summary>
    private static readonly TradeStatus[] PollableStatuses =
    [
        TradeStatus.Submitted,
        TradeStatus.Pending,
        TradeStatus.PartiallyFilled
    ];

    private readonly ITradeSql _sql;
    private readonly PollTradeStatusHandler _pollHandler;
    private readonly ConfirmSettlementHandler _settlementHandler;
    private readonly ILogger<TradeStatusPollingJob> _logger;

    private static readonly Action<ILogger, int, Exception?> LogPolled =
        LoggerMessage.Define<int>(
            LogLevel.Information,
            new EventId(1, nameof(LogPolled)),
            "Trade status polling processed {TradeCount} non-terminal trades.");

    private static readonly Action<ILogger, Guid, Exception?> LogPollError =
        LoggerMessage.Define<Guid>(
            LogLevel.Error,
            new EventId(2, nameof(LogPollError)),
            "Failed to poll trade status for {TradeId}");

    private static readonly Action<ILogger, int, Exception?> LogSettled =
        LoggerMessage.Define<int>(
            LogLevel.Information,
            new EventId(3, nameof(LogSettled)),
            "Trade settlement confirmation processed {TradeCount} fully-filled trades.");

    private static readonly Action<ILogger, Guid, Exception?> LogSettleError =
        LoggerMessage.Define<Guid>(
            LogLevel.Error,
            new EventId(4, nameof(LogSettleError)),
            "Failed to confirm settlement for {TradeId}");

    public TradeStatusPollingJob(
        ITradeSql sql,
        PollTradeStatusHandler pollHandler,
        ConfirmSettlementHandler settlementHandler,
        ILogger<TradeStatusPollingJob> logger)
    {
        _sql = sql;
        _pollHandler = pollHandler;
        _settlementHandler = settlementHandler;
        _logger = logger;
    }

    /// <summary>
    /// Per-trade exceptions are caught inside the loops, so Hangfire's three automatic retries
    /// apply only to failures outside them, such as the status queries. DisableConcurrentExecution
    /// waits up to 120 seconds for the lock held by a run already in progress.
    /// </summary>
    [Hangfire.AutomaticRetry(Attempts = 3)]
    [Hangfire.DisableConcurrentExecution(timeoutInSeconds: 120)]
    [Hangfire.Queue("q-customer-sla")]
    public async Task ExecuteAsync(CancellationToken ct = default)
    {
        var polledCount = 0;

        foreach (var status in PollableStatuses)
        {
            // A fresh Guid is passed for every query.
            var trades = await _sql.GetTradesByStatusAsync(
                status,
                Guid.NewGuid(),
                ct);

            foreach (var trade in trades)
            {
                // Trades without an order id are skipped silently and are not counted.
                if (string.IsNullOrEmpty(trade.KisOrderId)) continue;

                var command = new PollTradeStatusCommand
                {
                    TradeId = trade.Id,
                    KisOrderId = trade.KisOrderId,
                    CorrelationId = trade.CorrelationId
                };

                try
                {
                    await _pollHandler.HandleAsync(command, ct);
                    // Only successful calls are counted. For example, 5 trades where one lacks an
                    // id and one throws gives a count of 3.
                    polledCount++;
                }
                catch (Exception ex)
                {
                    LogPollError(_logger, trade.Id, ex);
                }
            }
        }

        LogPolled(_logger, polledCount, null);

        // This query runs after the polling loop has finished. A trade that the poll handler moves
        // to FullyFilled can therefore be confirmed in the same run.
        var settledTrades = await _sql.GetTradesByStatusAsync(
            TradeStatus.FullyFilled,
            Guid.NewGuid(),
            ct);

        var settledCount = 0;
        foreach (var trade in settledTrades)
        {
            if (string.IsNullOrEmpty(trade.KisOrderId)) continue;

            var command = new ConfirmSettlementCommand
            {
                TradeId = trade.Id,
                KisOrderId = trade.KisOrderId,
                CorrelationId = trade.CorrelationId
            };

            try
            {
                await _settlementHandler.HandleAsync(command, ct);
                settledCount++;
            }
            catch (Exception ex)
            {
                // The error is only logged. If the trade is still FullyFilled on the next run, it
                // is queried again.
                LogSettleError(_logger, trade.Id, ex);
            }
        }

        LogSettled(_logger, settledCount, null);
    }
}
