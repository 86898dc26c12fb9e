/*
 * Confirms settlement of one already-submitted trade with KIS and records the result. HandleAsync
 * runs a guard first, loads the trade by id, and asks KIS whether settlement is confirmed for the
 * given order id. On success it marks the trade confirmed and writes the status change and a
 * TradeSettled outbox event together through TradeOutboxPublisher. A KisTradeExecutionException is
 * caught and its details stored on the trade row instead of being rethrown, so the caller sees a
 * normal completion for that failure.
 */
using ObleNor.BuildingBlocks.Data;
using ObleNor.BuildingBlocks.Hashing;
using ObleNor.BuildingBlocks.Reliability;
using ObleNor.BuildingBlocks.Time;
using Microsoft.Extensions.Logging;

namespace ObleNor.Modules.ModelOperations.TradeExecution;

/// <summary>
/// Confirm settlement command
/// </summary>
public class ConfirmSettlementCommand
{
    public Guid TradeId { get; set; }
    public string KisOrderId { get; set; } = string.Empty;
    /// <summary>
    /// Optional and handed straight to MarkConfirmed, so a null commission reaches the trade as
    /// null.
    /// </summary>
    public decimal? Commission { get; set; }
    public Guid CorrelationId { get; set; }
}

/// <summary>
/// Confirm settlement command handler
/// </summary>
public class ConfirmSettlementHandler
{
    private readonly ITradeSql _sql;
    private readonly IKisTradeExecutionService _kis;
    private readonly IDbConnectionFactory _connectionFactory;
    private readonly IOutboxWriter _outbox;
    private readonly IClock _clock;
    private readonly ILogger<ConfirmSettlementHandler> _logger;

    public ConfirmSettlementHandler(
        ITradeSql sql,
        IKisTradeExecutionService kis,
        IDbConnectionFactory connectionFactory,
        IOutboxWriter outbox,
        IClock clock,
        ILogger<ConfirmSettlementHandler> logger)
    {
        _sql = sql;
        _kis = kis;
        _connectionFactory = connectionFactory;
        _outbox = outbox;
        _clock = clock;
        _logger = logger;
    }

    public async Task HandleAsync(ConfirmSettlementCommand command, CancellationToken ct = default)
    {
        // Runs before any read or external call; if it throws, nothing is loaded, sent or written.
        KisTradingHardOff.EnsureDisabled();

        var trade = await _sql.GetTradeByIdAsync(command.TradeId, command.CorrelationId, ct);
        // A missing trade is not treated as an error: the command ends with a warning and KIS is
        // never called.
        if (trade == null)
        {
            _logger.LogWarning("Trade not found for settlement: {TradeId}", command.TradeId);
            return;
        }

        try
        {
            var (settlementConfirmed, kisResponse) = 
                await _kis.ConfirmSettlementAsync(command.KisOrderId, command.CorrelationId, ct);

            // When KIS reports the settlement as not confirmed, nothing is written and nothing is
            // logged, so the stored trade is left exactly as it was.
            if (settlementConfirmed)
            {
                trade.MarkConfirmed(_clock.UtcNow.UtcDateTime, command.Commission);
                // NetProceeds is read after MarkConfirmed has run, and if it is still null the
                // event carries 0.
                await TradeOutboxPublisher.UpdateAndPublishAsync(
                    _connectionFactory,
                    _sql,
                    _outbox,
                    _clock,
                    trade,
                    kisResponse,
                    "TradeSettled",
                    new TradeSettledEvent
                    {
                        TradeId = trade.Id,
                        NetProceeds = trade.NetProceeds.GetValueOrDefault(),
                        CorrelationId = command.CorrelationId
                    },
                    command.CorrelationId,
                    ct);

                _logger.LogInformation("Trade settlement confirmed: {TradeId}", trade.Id);
            }
        }
        catch (KisTradeExecutionException ex)
        {
            // The trade is written with its current in-memory status plus the KIS response and
            // message taken from the exception; the exception is then swallowed after logging.
            await _sql.UpdateTradeStatusAsync(trade, ex.KisResponse, ex.Message, ct);
            _logger.LogError("Failed to confirm settlement: {TradeId}", trade.Id);
        }
    }
}
