/*
 * Reads and writes portfolio holdings and reconciliation audit rows in the portfolio_management
 * schema through Dapper, using one injected connection. The single-holding read and both writes
 * come in pairs: the short overload passes a null transaction, and the long one lets a caller run
 * several calls in one transaction, such as reading a holding, upserting it and logging the change
 * so they commit or roll back together. The reporting queries filter logs by a published_at range
 * that includes both ends, and they take no transaction. Values reach the SQL only as named
 * parameters of anonymous objects.
 */
using System.Data;
using Dapper;

namespace ObleNor.Modules.ModelOperations.PortfolioReconciliation;

/// <summary>
/// SQL implementation of portfolio reconciliation repository using Dapper.
/// Provides efficient, injection-proof database access with transaction support.
/// </summary>
public class ReconciliationSql : IReconciliationRepository
{
    /// <summary>
    /// Every method shares this connection. This class neither opens nor disposes it, so the caller
    /// owns its lifetime and its state.
    /// </summary>
    private readonly IDbConnection _connection;

    public ReconciliationSql(IDbConnection connection)
    {
        _connection = connection ?? throw new ArgumentNullException(nameof(connection));
    }

    /// <summary>
    /// Fetches the current holding for a security, or null if no holding exists.
    /// </summary>
    public Task<Holding?> GetHoldingAsync(Guid securityId)
    {
        // With a null transaction the query runs on the connection on its own.
        return GetHoldingAsync(securityId, null);
    }

    public async Task<Holding?> GetHoldingAsync(Guid securityId, IDbTransaction? transaction)
    {
        // A security may have more than one row, because the upsert conflicts only on id. Sorting
        // newest published_at first and taking one row returns the latest. For example, rows
        // published at 09:00 and 10:00 yield the 10:00 row.
        const string sql = """
            SELECT id, security_id, quantity, weighted_avg_cost, total_cost_basis,
                   market_value, unrealized_gain_loss, updated_at, published_at,
                   correlation_id, revision
            FROM portfolio_management.holdings
            WHERE security_id = @security_id
            ORDER BY published_at DESC
            LIMIT 1
            """;

        // If no row matches, Dapper returns default, so the result is null rather than an
        // exception.
        var holding = await _connection.QueryFirstOrDefaultAsync<Holding>(
            sql,
            new { security_id = securityId },
            transaction);

        return holding;
    }

    /// <summary>
    /// Upserts a holding into the database (insert or update).
    /// </summary>
    public Task UpsertHoldingAsync(Holding holding)
    {
        return UpsertHoldingAsync(holding, null);
    }

    /// <summary>
    /// The transaction, when given, must belong to the same connection. Otherwise the command
    /// cannot join it.
    /// </summary>
    public async Task UpsertHoldingAsync(Holding holding, IDbTransaction? transaction)
    {
        // On an id conflict, security_id and correlation_id keep their stored values, and the
        // supplied Revision is ignored. The stored revision rises by one instead. For example,
        // stored revision 4 becomes 5 whatever holding.Revision holds. A fresh insert stores
        // holding.Revision as given.
        const string sql = """
            INSERT INTO portfolio_management.holdings
            (id, security_id, quantity, weighted_avg_cost, total_cost_basis, market_value,
             unrealized_gain_loss, updated_at, published_at, correlation_id, revision)
            VALUES (@id, @security_id, @quantity, @weighted_avg_cost, @total_cost_basis,
                    @market_value, @unrealized_gain_loss, @updated_at, @published_at,
                    @correlation_id, @revision)
            ON CONFLICT (id) DO UPDATE SET
              quantity = @quantity,
              weighted_avg_cost = @weighted_avg_cost,
              total_cost_basis = @total_cost_basis,
              market_value = @market_value,
              unrealized_gain_loss = @unrealized_gain_loss,
              updated_at = @updated_at,
              published_at = @published_at,
              revision = portfolio_management.holdings.revision + 1
            """;

        // Each member is bound under the snake_case name the SQL uses.
        await _connection.ExecuteAsync(sql, new
        {
            id = holding.Id,
            security_id = holding.SecurityId,
            quantity = holding.Quantity,
            weighted_avg_cost = holding.WeightedAvgCost,
            total_cost_basis = holding.TotalCostBasis,
            market_value = holding.MarketValue,
            unrealized_gain_loss = holding.UnrealizedGainLoss,
            updated_at = holding.UpdatedAt,
            published_at = holding.PublishedAt,
            correlation_id = holding.CorrelationId,
            revision = holding.Revision
        }, transaction);
    }

    /// <summary>
    /// Inserts a reconciliation log entry for audit trail.
    /// </summary>
    public Task InsertReconciliationLogAsync(ReconciliationLog log)
    {
        return InsertReconciliationLogAsync(log, null);
    }

    /// <summary>
    /// This is insert-only, with no conflict clause, so reusing an existing log id makes the
    /// database reject the row.
    /// </summary>
    public async Task InsertReconciliationLogAsync(ReconciliationLog log, IDbTransaction? transaction)
    {
        // Quantity before and after are stored side by side, and the cost and gain figures are
        // stored as deltas. A row therefore records the change itself.
        const string sql = """
            INSERT INTO portfolio_management.reconciliation_logs
            (id, trade_id, holding_id, quantity_before, quantity_after,
             cost_basis_delta, unrealized_gain_loss_delta, mismatch_detected,
             mismatch_reason, reconciled_at, published_at, correlation_id)
            VALUES (@id, @trade_id, @holding_id, @quantity_before, @quantity_after,
                    @cost_basis_delta, @unrealized_gain_loss_delta, @mismatch_detected,
                    @mismatch_reason, @reconciled_at, @published_at, @correlation_id)
            """;

        await _connection.ExecuteAsync(sql, new
        {
            id = log.Id,
            trade_id = log.TradeId,
            holding_id = log.HoldingId,
            quantity_before = log.QuantityBefore,
            quantity_after = log.QuantityAfter,
            cost_basis_delta = log.CostBasisDelta,
            unrealized_gain_loss_delta = log.UnrealizedGainLossDelta,
            mismatch_detected = log.MismatchDetected,
            mismatch_reason = log.MismatchReason,
            reconciled_at = log.ReconciledAt,
            published_at = log.PublishedAt,
            correlation_id = log.CorrelationId
        }, transaction);
    }

    /// <summary>
    /// Fetches reconciliation logs within a date range for audit report generation.
    /// </summary>
    public async Task<List<ReconciliationLog>> GetReconciliationLogsAsync(DateTime startDate, DateTime endDate)
    {
        // Both bounds are inclusive. A row published exactly at endDate is included, so adjacent
        // ranges that share a boundary count that row twice.
        const string sql = """
            SELECT id, trade_id, holding_id, quantity_before, quantity_after,
                   cost_basis_delta, unrealized_gain_loss_delta, mismatch_detected,
                   mismatch_reason, reconciled_at, published_at, correlation_id
            FROM portfolio_management.reconciliation_logs
            WHERE published_at >= @start_date AND published_at <= @end_date
            ORDER BY published_at DESC
            """;

        var logs = await _connection.QueryAsync<ReconciliationLog>(sql, new { start_date = startDate, end_date = endDate });
        // The list is materialised here, so callers get an in-memory list and no further database
        // reads happen.
        return logs.ToList();
    }

    /// <summary>
    /// Counts all detected mismatches within a date range for audit summary statistics.
    /// </summary>
    public async Task<int> GetMismatchCountAsync(DateTime startDate, DateTime endDate)
    {
        // The WHERE clause matches the one used by the grouped-by-reason query. The total here
        // therefore equals the sum of that dictionary's values.
        const string sql = """
            SELECT COUNT(*)
            FROM portfolio_management.reconciliation_logs
            WHERE mismatch_detected = TRUE
              AND published_at >= @start_date
              AND published_at <= @end_date
            """;

        // COUNT always returns one row, so QueryFirstAsync does not throw on an empty range, and
        // the method returns 0.
        var count = await _connection.QueryFirstAsync<int>(sql, new { start_date = startDate, end_date = endDate });
        return count;
    }

    /// <summary>
    /// Fetches all holdings with positive quantity (for portfolio statistics).
    /// </summary>
    public async Task<List<Holding>> GetOpenHoldingsAsync()
    {
        // Rows with zero or negative quantity are left out. If a security has several rows, each
        // positive one is returned, not just its latest.
        const string sql = """
            SELECT id, security_id, quantity, weighted_avg_cost, total_cost_basis,
                   market_value, unrealized_gain_loss, updated_at, published_at,
                   correlation_id, revision
            FROM portfolio_management.holdings
            WHERE quantity > 0
            ORDER BY published_at DESC
            """;

        var holdings = await _connection.QueryAsync<Holding>(sql);
        return holdings.ToList();
    }

    /// <summary>
    /// Fetches mismatch summaries grouped by reason.
    /// </summary>
    public async Task<Dictionary<string, int>> GetMismatchesByReasonAsync(DateTime startDate, DateTime endDate)
    {
        // The SQL's ORDER BY count DESC does not survive the dictionary built below, so callers
        // get no ordering.
        const string sql = """
            SELECT mismatch_reason, COUNT(*) as count
            FROM portfolio_management.reconciliation_logs
            WHERE mismatch_detected = TRUE
              AND published_at >= @start_date
              AND published_at <= @end_date
            GROUP BY mismatch_reason
            ORDER BY count DESC
            """;

        // Dapper fills value tuples by column position, so mismatch_reason must stay first and the
        // count second.
        var results = await _connection.QueryAsync<(string Reason, int Count)>(
            sql,
            new { start_date = startDate, end_date = endDate });

        // A NULL mismatch_reason is keyed as "Unknown"; if a stored reason is literally "Unknown"
        // too, the two counts are added. Example: rows (NULL, 3) and ("Unknown", 2) give 5.
        return results.GroupBy(r => r.Reason ?? "Unknown").ToDictionary(g => g.Key, g => g.Sum(r => r.Count));
    }
}
