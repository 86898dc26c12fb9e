/*
 * Creates a new trade for a sell decision and sends it to KIS. The trade row is inserted before
 * the external call, so a record exists even when submission fails. On success the trade is marked
 * submitted with the KIS order id, the update and a TradeSubmitted outbox event are committed
 * together, and the trade id is returned. On a KisTradeExecutionException the trade is marked
 * errored, stored with the error message, and the exception is rethrown.
 */
using ObleNor.BuildingBlocks.Data;
using ObleNor.BuildingBlocks.Hashing;
using ObleNor.BuildingBlocks.Reliability;
using ObleNor.BuildingBlocks.Time;
using Microsoft.Extensions.Logging;
using System.Text.Json;

namespace ObleNor.Modules.ModelOperations.TradeExecution;

/// <summary>
/// Submit trade command handler
/// </summary>
public class SubmitTradeHandler
{
    private readonly ITradeSql _sql;
    private readonly IKisTradeExecutionService _kis;
    private readonly IDbConnectionFactory _connectionFactory;
    private readonly IOutboxWriter _outbox;
    private readonly IClock _clock;
    private readonly ILogger<SubmitTradeHandler> _logger;

    public SubmitTradeHandler(
        ITradeSql sql,
        IKisTradeExecutionService kis,
        IDbConnectionFactory connectionFactory,
        IOutboxWriter outbox,
        IClock clock,
        ILogger<SubmitTradeHandler> logger)
    {
        _sql = sql;
        _kis = kis;
        _connectionFactory = connectionFactory;
        _outbox = outbox;
        _clock = clock;
        _logger = logger;
    }

    public async Task<Guid> HandleAsync(SubmitTradeCommand command, CancellationToken ct = default)
    {
        // Runs before the trade is even created, so a throw here leaves no row behind.
        KisTradingHardOff.EnsureDisabled();

        var trade = Trade.Create(
            command.SellDecisionId,
            command.Quantity,
            command.CorrelationId,
            _clock.UtcNow.UtcDateTime);

        // Uses its own connection, outside the later outbox transaction; if the KIS call then
        // fails, this row remains and is updated in the catch block.
        await _sql.InsertTradeAsync(trade, ct);
        _logger.LogInformation("Created trade: {TradeId}", trade.Id);

        try
        {
            var (kisOrderId, kisResponse) = await _kis.ExecuteTradeAsync(
                tradeId: trade.Id,
                quantity: command.Quantity,
                limitPrice: command.LimitPrice,
                correlationId: command.CorrelationId,
                ct: ct);

            trade.MarkSubmitted(kisOrderId, kisResponse);
            await TradeOutboxPublisher.UpdateAndPublishAsync(
                _connectionFactory,
                _sql,
                _outbox,
                _clock,
                trade,
                kisResponse,
                "TradeSubmitted",
                new TradeSubmittedEvent
                {
                    TradeId = trade.Id,
                    SellDecisionId = command.SellDecisionId,
                    KisOrderId = kisOrderId,
                    Quantity = command.Quantity,
                    CorrelationId = command.CorrelationId
                },
                command.CorrelationId,
                ct);

            return trade.Id;
        }
        catch (KisTradeExecutionException ex)
        {
            // Only KisTradeExecutionException gets this handling; any other exception leaves the
            // inserted row in its freshly created state.
            trade.MarkErrored(ex);
            await _sql.UpdateTradeStatusAsync(trade, ex.KisResponse, ex.Message, ct);
            _logger.LogError("Trade submission failed: {TradeId} {Classification}", trade.Id, ex.Classification);
            // Rethrown so the caller never receives a trade id for a failed submission.
            throw;
        }
    }
}
