/*
 * Data access for trade records: lookups by trade ID, broker order ID, status or sell decision,
 * plus inserts, status updates and counts by status. The read methods take the request's
 * correlation ID. The second UpdateTradeStatusAsync overload runs on a connection and transaction
 * supplied by the caller, so a status change can commit together with that caller's other writes.
 */
using Dapper;
using System.Data.Common;
using System.Text.Json;

namespace ObleNor.Modules.ModelOperations.TradeExecution;

public interface ITradeSql
{
    Task<Trade?> GetTradeByIdAsync(Guid tradeId, Guid correlationId, CancellationToken ct = default);
    Task<Trade?> GetTradeByKisOrderIdAsync(string kisOrderId, Guid correlationId, CancellationToken ct = default);
    Task<IEnumerable<Trade>> GetTradesByStatusAsync(TradeStatus status, Guid correlationId, CancellationToken ct = default);
    Task<IEnumerable<Trade>> GetTradesByDecisionIdAsync(Guid sellDecisionId, Guid correlationId, CancellationToken ct = default);
    Task InsertTradeAsync(Trade trade, CancellationToken ct = default);
    Task UpdateTradeStatusAsync(Trade trade, JsonElement? kisResponse, string? errorMessage, CancellationToken ct = default);
    Task UpdateTradeStatusAsync(DbConnection connection, DbTransaction transaction, Trade trade, JsonElement? kisResponse, string? errorMessage, CancellationToken ct = default);
    Task<int> CountTradesByStatusAsync(TradeStatus status, CancellationToken ct = default);
}
