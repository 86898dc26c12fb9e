/*
 * Reads and writes trade rows in PostgreSQL through Dapper over an NpgsqlDataSource. Every read
 * sees only rows whose published_at is not later than now, and single-trade lookups take the
 * newest row by published_at, then revision. Status changes go through one shared SQL text that
 * first appends a history row holding the old and new status and then updates the trade. That
 * update keeps existing column values wherever the new value is null and raises revision by one.
 * Status is stored and filtered as the enum's name string in every method here, so writes and
 * status queries match on the same text.
 */
using Dapper;
using Npgsql;
using System.Text.Json;
using System.Data.Common;
using Microsoft.Extensions.Logging;

namespace ObleNor.Modules.ModelOperations.TradeExecution;

/// <summary>
/// Data access layer for Trade entities using Dapper
/// </summary>
public class TradeSql : ITradeSql
{
    private readonly NpgsqlDataSource _dataSource;
    private readonly ILogger<TradeSql> _logger;

    /// <summary>
    /// The INSERT ... SELECT runs first so old_status captures the row's status before the UPDATE
    /// overwrites it; in the other order both columns would hold the new status. If no trade has
    /// the given id, both statements affect zero rows without failing. COALESCE makes a null
    /// parameter keep the stored value: passing errorMessage as null leaves an earlier
    /// error_message in place, and a stored kis_order_id survives later updates that carry none.
    /// </summary>
    private const string UpdateTradeStatusSql = """
        INSERT INTO model_operations.trade_status_history
        (id, trade_id, old_status, new_status, transitioned_at, kis_response, error_message, published_at, correlation_id)
        SELECT @id, id, status, @newStatus, NOW(), @kisResponse::jsonb, @errorMessage, NOW(), @correlationId
        FROM model_operations.trades
        WHERE id = @tradeId;

        UPDATE model_operations.trades
        SET status = @newStatus,
            kis_order_id = COALESCE(@kisOrderId, kis_order_id),
            executed_quantity = COALESCE(@executedQuantity, executed_quantity),
            unit_price = COALESCE(@unitPrice, unit_price),
            total_amount = COALESCE(@totalAmount, total_amount),
            commission = COALESCE(@commission, commission),
            net_proceeds = COALESCE(@netProceeds, net_proceeds),
            execution_timestamp = COALESCE(@executionTimestamp, execution_timestamp),
            settlement_timestamp = COALESCE(@settlementTimestamp, settlement_timestamp),
            kis_response = COALESCE(@kisResponse::jsonb, kis_response),
            error_message = COALESCE(@errorMessage, error_message),
            revision = revision + 1
        WHERE id = @tradeId
        """;

    public TradeSql(NpgsqlDataSource dataSource, ILogger<TradeSql> logger)
    {
        _dataSource = dataSource;
        _logger = logger;
    }

    public async Task<Trade?> GetTradeByIdAsync(Guid tradeId, Guid correlationId, CancellationToken ct = default)
    {
        using var connection = await _dataSource.OpenConnectionAsync(ct);
        
        // The published_at filter hides rows dated in the future; ORDER BY with LIMIT 1 picks the
        // latest published row, breaking ties by the highest revision. kis_response is cast to
        // text so it maps as JSON text. Returns null when nothing matches.
        var trade = await connection.QueryFirstOrDefaultAsync<Trade>(
            """
            SELECT id, sell_decision_id, kis_order_id, status, quantity, executed_quantity,
                   unit_price, total_amount, commission, net_proceeds, error_message, kis_response::text as kis_response,
                   execution_timestamp, settlement_timestamp, published_at, correlation_id, revision
            FROM model_operations.trades
            WHERE id = @tradeId
              AND published_at <= NOW()
            ORDER BY published_at DESC, revision DESC
            LIMIT 1
            """,
            new { tradeId });

        if (trade != null)
        {
            _logger.LogInformation("Retrieved trade {TradeId}", tradeId);
        }

        return trade;
    }

    /// <summary>
    /// Uses the same visibility and ordering rules as the id lookup, keyed by the KIS order id, and
    /// returns null when no visible row matches.
    /// </summary>
    public async Task<Trade?> GetTradeByKisOrderIdAsync(string kisOrderId, Guid correlationId, CancellationToken ct = default)
    {
        using var connection = await _dataSource.OpenConnectionAsync(ct);
        
        return await connection.QueryFirstOrDefaultAsync<Trade>(
            """
            SELECT id, sell_decision_id, kis_order_id, status, quantity, executed_quantity,
                   unit_price, total_amount, commission, net_proceeds, error_message, kis_response::text as kis_response,
                   execution_timestamp, settlement_timestamp, published_at, correlation_id, revision
            FROM model_operations.trades
            WHERE kis_order_id = @kisOrderId
              AND published_at <= NOW()
            ORDER BY published_at DESC, revision DESC
            LIMIT 1
            """,
            new { kisOrderId });
    }

    /// <summary>
    /// status.ToString() matches the enum-name text written by InsertTradeAsync and the status
    /// update. Rows come newest published first, and an empty sequence is returned when none match.
    /// </summary>
    public async Task<IEnumerable<Trade>> GetTradesByStatusAsync(TradeStatus status, Guid correlationId, CancellationToken ct = default)
    {
        using var connection = await _dataSource.OpenConnectionAsync(ct);
        
        return await connection.QueryAsync<Trade>(
            """
            SELECT id, sell_decision_id, kis_order_id, status, quantity, executed_quantity,
                   unit_price, total_amount, commission, net_proceeds, error_message, kis_response::text as kis_response,
                   execution_timestamp, settlement_timestamp, published_at, correlation_id, revision
            FROM model_operations.trades
            WHERE status = @status
              AND published_at <= NOW()
            ORDER BY published_at DESC
            """,
            new { status = status.ToString() });
    }

    /// <summary>
    /// Returns every visible trade for the sell decision, newest published first, or an empty
    /// sequence when there are none.
    /// </summary>
    public async Task<IEnumerable<Trade>> GetTradesByDecisionIdAsync(Guid sellDecisionId, Guid correlationId, CancellationToken ct = default)
    {
        using var connection = await _dataSource.OpenConnectionAsync(ct);
        
        return await connection.QueryAsync<Trade>(
            """
            SELECT id, sell_decision_id, kis_order_id, status, quantity, executed_quantity,
                   unit_price, total_amount, commission, net_proceeds, error_message, kis_response::text as kis_response,
                   execution_timestamp, settlement_timestamp, published_at, correlation_id, revision
            FROM model_operations.trades
            WHERE sell_decision_id = @sellDecisionId
              AND published_at <= NOW()
            ORDER BY published_at DESC
            """,
            new { sellDecisionId });
    }

    /// <summary>
    /// Writes the trade's current values as a new row on its own connection, casting kis_response
    /// to jsonb and storing status as its enum name.
    /// </summary>
    public async Task InsertTradeAsync(Trade trade, CancellationToken ct = default)
    {
        using var connection = await _dataSource.OpenConnectionAsync(ct);
        
        await connection.ExecuteAsync(
            """
            INSERT INTO model_operations.trades
            (id, sell_decision_id, kis_order_id, status, quantity, executed_quantity,
             unit_price, total_amount, commission, net_proceeds, error_message, kis_response,
             execution_timestamp, settlement_timestamp, published_at, correlation_id, revision)
            VALUES (@id, @sellDecisionId, @kisOrderId, @status, @quantity, @executedQuantity,
                    @unitPrice, @totalAmount, @commission, @netProceeds, @errorMessage, @kisResponse::jsonb,
                    @executionTimestamp, @settlementTimestamp, @publishedAt, @correlationId, @revision)
            """,
            new
            {
                trade.Id,
                trade.SellDecisionId,
                trade.KisOrderId,
                status = trade.Status.ToString(),
                trade.Quantity,
                trade.ExecutedQuantity,
                trade.UnitPrice,
                trade.TotalAmount,
                trade.Commission,
                trade.NetProceeds,
                trade.ErrorMessage,
                trade.KisResponse,
                trade.ExecutionTimestamp,
                trade.SettlementTimestamp,
                trade.PublishedAt,
                trade.CorrelationId,
                trade.Revision
            });

        _logger.LogInformation("Inserted trade {TradeId}", trade.Id);
    }

    /// <summary>
    /// Builds the parameters for the shared status SQL from the trade's current properties. id is a
    /// new Guid for each call and becomes the history row's id, so each update adds one history
    /// row. kisResponse becomes its JSON text, or null when absent; a null leaves the stored
    /// kis_response unchanged through COALESCE.
    /// </summary>
    private static object BuildUpdateTradeStatusParams(Trade trade, JsonElement? kisResponse, string? errorMessage)
    {
        return new
        {
            id = Guid.NewGuid(),
            tradeId = trade.Id,
            newStatus = trade.Status.ToString(),
            kisOrderId = trade.KisOrderId,
            executedQuantity = trade.ExecutedQuantity,
            unitPrice = trade.UnitPrice,
            totalAmount = trade.TotalAmount,
            commission = trade.Commission,
            netProceeds = trade.NetProceeds,
            executionTimestamp = trade.ExecutionTimestamp,
            settlementTimestamp = trade.SettlementTimestamp,
            kisResponse = kisResponse?.ToString(),
            errorMessage = errorMessage,
            correlationId = trade.CorrelationId
        };
    }

    /// <summary>
    /// Opens its own connection, so this write is not part of any caller's transaction; the
    /// handlers' catch blocks and the polling path without a full fill use it.
    /// </summary>
    public async Task UpdateTradeStatusAsync(Trade trade, JsonElement? kisResponse, string? errorMessage, CancellationToken ct = default)
    {
        using var connection = await _dataSource.OpenConnectionAsync(ct);
        await connection.ExecuteAsync(UpdateTradeStatusSql, BuildUpdateTradeStatusParams(trade, kisResponse, errorMessage));

        _logger.LogInformation("Updated trade {TradeId} status to {Status}", trade.Id, trade.Status);
    }

    /// <summary>
    /// Runs the same SQL on the caller's connection and transaction, carrying the cancellation
    /// token in the CommandDefinition. Nothing is committed here; the caller commits or discards
    /// both statements together with the rest of its transaction.
    /// </summary>
    public async Task UpdateTradeStatusAsync(DbConnection connection, DbTransaction transaction, Trade trade, JsonElement? kisResponse, string? errorMessage, CancellationToken ct = default)
    {
        await connection.ExecuteAsync(new CommandDefinition(UpdateTradeStatusSql, BuildUpdateTradeStatusParams(trade, kisResponse, errorMessage), transaction, cancellationToken: ct));

        _logger.LogInformation("Updated trade {TradeId} status to {Status} (transactional)", trade.Id, trade.Status);
    }

    public async Task<int> CountTradesByStatusAsync(TradeStatus status, CancellationToken ct = default)
    {
        using var connection = await _dataSource.OpenConnectionAsync(ct);
        
        // COUNT(*) always yields exactly one row, so QueryFirstAsync returns 0 rather than failing
        // when no visible trade has the status.
        return await connection.QueryFirstAsync<int>(
            """
            SELECT COUNT(*)
            FROM model_operations.trades
            WHERE status = @status
              AND published_at <= NOW()
            """,
            new { status = status.ToString() });
    }
}
