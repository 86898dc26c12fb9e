/*
 * Polls KIS for the current state of one order and applies it to the stored trade. The handler
 * loads the trade and fetches status, executed quantity, unit price and the raw response from KIS.
 * It then moves the trade forward through MarkAccepted and, for fill states, MarkFilled. Only when
 * the trade's own status ends up FullyFilled is the change written together with a TradeFilled
 * outbox event; otherwise a plain status update is written. A KisTradeExecutionException is stored
 * on the trade and not rethrown.
 */
using ObleNor.BuildingBlocks.Data;
using ObleNor.BuildingBlocks.Hashing;
using ObleNor.BuildingBlocks.Reliability;
using ObleNor.BuildingBlocks.Time;
using Microsoft.Extensions.Logging;

namespace ObleNor.Modules.ModelOperations.TradeExecution;

/// <summary>
/// Poll trade status command
/// </summary>
public class PollTradeStatusCommand
{
    public Guid TradeId { get; set; }
    public string KisOrderId { get; set; } = string.Empty;
    public Guid CorrelationId { get; set; }
}

/// <summary>
/// Poll trade status command handler
/// </summary>
public class PollTradeStatusHandler
{
    private readonly ITradeSql _sql;
    private readonly IKisTradeExecutionService _kis;
    private readonly IDbConnectionFactory _connectionFactory;
    private readonly IOutboxWriter _outbox;
    private readonly IClock _clock;
    private readonly ILogger<PollTradeStatusHandler> _logger;

    public PollTradeStatusHandler(
        ITradeSql sql,
        IKisTradeExecutionService kis,
        IDbConnectionFactory connectionFactory,
        IOutboxWriter outbox,
        IClock clock,
        ILogger<PollTradeStatusHandler> logger)
    {
        _sql = sql;
        _kis = kis;
        _connectionFactory = connectionFactory;
        _outbox = outbox;
        _clock = clock;
        _logger = logger;
    }

    public async Task HandleAsync(PollTradeStatusCommand command, CancellationToken ct = default)
    {
        // Runs before the trade is loaded or KIS is contacted; if it throws, nothing is read or
        // written.
        KisTradingHardOff.EnsureDisabled();

        var trade = await _sql.GetTradeByIdAsync(command.TradeId, command.CorrelationId, ct);
        // A missing trade ends the command with a warning and no KIS call.
        if (trade == null)
        {
            _logger.LogWarning("Trade not found: {TradeId}", command.TradeId);
            return;
        }

        try
        {
            var (status, executedQty, unitPrice, kisResponse) = 
                await _kis.GetOrderStatusAsync(command.KisOrderId, command.CorrelationId, ct);

            // Any other status string falls through with no write and no log. Each of the three
            // listed states first passes through MarkAccepted, so a fill reported for a trade
            // never seen as accepted still gets that step.
            if (status is "ACCEPTED" or "PARTIAL_FILLED" or "FULLY_FILLED")
            {
                trade.MarkAccepted(kisResponse);

                if (status is "PARTIAL_FILLED" or "FULLY_FILLED")
                {
                    // Example: KIS returns PARTIAL_FILLED with 40 executed at 1000; the trade is
                    // marked accepted, then filled with those two numbers, and the status check
                    // below picks the write path.
                    trade.MarkFilled(executedQty, unitPrice, kisResponse, _clock.UtcNow.UtcDateTime);
                }

                // The choice rests on the status the trade's own methods produced, not on the KIS
                // string, so the TradeFilled event follows the trade's state.
                if (trade.Status == TradeStatus.FullyFilled)
                {
                    await TradeOutboxPublisher.UpdateAndPublishAsync(
                        _connectionFactory,
                        _sql,
                        _outbox,
                        _clock,
                        trade,
                        kisResponse,
                        "TradeFilled",
                        new TradeFilledEvent
                        {
                            TradeId = trade.Id,
                            ExecutedQuantity = executedQty,
                            UnitPrice = unitPrice,
                            CorrelationId = command.CorrelationId
                        },
                        command.CorrelationId,
                        ct);
                }
                else
                {
                    // Accepted or not fully filled trades are persisted on their own connection
                    // without any outbox event.
                    await _sql.UpdateTradeStatusAsync(trade, kisResponse, null, ct);
                }

                _logger.LogInformation("Trade status updated: {TradeId} -> {Status}", trade.Id, status);
            }
        }
        catch (KisTradeExecutionException ex)
        {
            // Stores the current trade status with the exception's KIS response and message, then
            // logs and swallows the exception.
            await _sql.UpdateTradeStatusAsync(trade, ex.KisResponse, ex.Message, ct);
            _logger.LogError("Failed to poll trade status: {TradeId}", trade.Id);
        }
    }
}
