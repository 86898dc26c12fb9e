/*
 * Runs the risk calculation for one portfolio and date, and records its progress in
 * risk_calculation_jobs. ExecuteAsync loads and values the positions through PortfolioPolicy and
 * rebuilds a year of portfolio values from daily closes. It turns those values into returns and
 * passes them to RiskMetricsPolicy for VaR, Sharpe, Sortino, volatility, concentration and data
 * quality. The results go into risk_metrics; then the job row is marked Completed and an event row
 * is written to shared.outbox. Each helper opens its own connection, so the steps commit
 * separately rather than in one transaction. Any exception marks the job Failed and is rethrown.
 */
using Dapper;
using Hangfire;
using ObleNor.Modules.ModelOperations.ShadowRun;
using ObleNor.Modules.ModelOperations.Domain;
using Npgsql;

namespace ObleNor.Host.Features.Portfolio;

// Production implementation of Risk Calculation Job
public class RiskCalculationJobHandler : IRiskCalculationJob
{
    private readonly NpgsqlDataSource _dataSource;
    private readonly IKrxDataService _prices;

    public RiskCalculationJobHandler(NpgsqlDataSource dataSource, IKrxDataService prices)
    {
        _dataSource = dataSource;
        _prices = prices;
    }

    /// <summary>
    /// The job row for this portfolio and date must already exist. UpdateJobStatusAsync only
    /// updates, so without a row every status write changes nothing.
    /// </summary>
    public async Task ExecuteAsync(Guid portfolioId, DateOnly calculationDate, CancellationToken ct)
    {
        var startTime = DateTime.UtcNow;

        try
        {
            // Step 1: Update job status to "Running"
            await UpdateJobStatusAsync(portfolioId, calculationDate, "Running", ct);

            // Step 2: Value the positions and fetch their price history
            await using var connection = await _dataSource.OpenConnectionAsync(ct);
            var positions = (await connection.QueryAsync<(string Symbol, decimal Quantity, decimal MarketPrice)>(
                "SELECT symbol, quantity, market_price FROM risk_management.portfolio_positions WHERE portfolio_id = @portfolioId",
                new { portfolioId })).Select(p => new Position(p.Symbol, p.Quantity, p.MarketPrice)).ToList();
            // The snapshot supplies the current market value for VaR and the weights for
            // concentration. The price history supplies the return series. Both come from the same
            // position list.
            var snapshot = PortfolioPolicy.AggregatePortfolio(portfolioId, calculationDate, positions);
            var priceHistory = await FetchPriceHistoryAsync(positions, calculationDate, ct);

            // The history is empty when there are no positions or when no session has a close for
            // every instrument. The job then ends Completed with no metrics row, no outbox event
            // and a NULL duration.
            if (priceHistory.Count == 0)
            {
                // No price data: mark job as completed but no metrics to calculate
                await UpdateJobStatusAsync(portfolioId, calculationDate, "Completed", ct);
                return;
            }

            // Step 3: Calculate daily returns from price history
            var returns = RiskMetricsPolicy.CalculateReturns(priceHistory);

            // Step 4: Calculate all risk metrics
            decimal portfolioValue = snapshot.TotalMarketValue;
            var var95 = RiskMetricsPolicy.CalculateVAR95(returns, portfolioValue);
            var sharpe = RiskMetricsPolicy.CalculateSharpe(returns, 0.045m);
            var sortino = RiskMetricsPolicy.CalculateSortino(returns, 0.045m);
            var volatility = RiskMetricsPolicy.CalculateVolatility(returns);

            // Step 5: Calculate concentration
            var weights = PortfolioPolicy.CalculateCurrentWeights(snapshot);
            var (topFive, hirschman, maxPosition) = RiskMetricsPolicy.CalculateConcentration(weights);

            // Step 6: Assess data quality
            var (qualityScore, _) = RiskMetricsPolicy.AssessDataQuality(returns);

            // Step 7: Write metrics to database
            await InsertMetricsAsync(portfolioId, calculationDate, portfolioValue, var95, sharpe, sortino, volatility,
                topFive, hirschman, maxPosition, qualityScore, ct);

            // Step 8: Update job status to "Completed"
            var durationSeconds = (int)(DateTime.UtcNow - startTime).TotalSeconds;
            await UpdateJobStatusAsync(portfolioId, calculationDate, "Completed", ct, durationSeconds);

            // Step 9: Publish PortfolioMetricsCalculated event to outbox
            await PublishMetricsEventAsync(portfolioId, calculationDate, ct);
        }
        catch (Exception ex)
        {
            // Update job status to "Failed" with error message
            // Not the job's token, so a cancelled job is still marked Failed.
            await UpdateJobStatusAsync(portfolioId, calculationDate, "Failed", CancellationToken.None, errorMessage: ex.Message);
            throw;
        }
    }

    /// <summary>
    /// The positions' value on each session of the year up to the date, from the daily closes of
    /// their instruments; a session lacking any instrument's close is left out.
    /// </summary>
    private async Task<List<decimal>> FetchPriceHistoryAsync(List<Position> positions, DateOnly upToDate, CancellationToken ct)
    {
        // Keyed by session date. Each entry holds how many positions had a close that day and the
        // running sum of quantity times close.
        var values = new Dictionary<DateOnly, (int Count, decimal Value)>();
        foreach (var position in positions)
        {
            foreach (var bar in await _prices.GetDailyOhlcvAsync(position.Symbol, upToDate.AddYears(-1), upToDate, ct))
            {
                var (count, value) = values.GetValueOrDefault(bar.Date);
                values[bar.Date] = (count + 1, value + position.Quantity * bar.Close);
            }
        }

        // Example: position A holds 10 units and B holds 5. On a day A closes at 100 and B at 20,
        // the entry is (2, 1100) and is kept. A day with only A's close has a count of 1 and is
        // dropped. The values are returned oldest first.
        return values.Where(v => v.Value.Count == positions.Count).OrderBy(v => v.Key).Select(v => v.Value.Value).ToList();
    }

    private async Task UpdateJobStatusAsync(Guid portfolioId, DateOnly calculationDate, string status,
        CancellationToken ct, int? durationSeconds = null, string? errorMessage = null)
    {
        await using var connection = await _dataSource.OpenConnectionAsync(ct);
        await using var cmd = connection.CreateCommand();

        // completed_at is set only for Completed or Failed and is cleared for any other status.
        // Duration and error are overwritten on every call, so marking the job Running clears an
        // earlier error message.
        cmd.CommandText = """
            UPDATE risk_management.risk_calculation_jobs
            SET status = @status, completed_at = CASE WHEN @status IN ('Completed', 'Failed') THEN CURRENT_TIMESTAMP ELSE NULL END,
                duration_seconds = @duration, error_message = @error, updated_at = CURRENT_TIMESTAMP
            WHERE portfolio_id = @portfolioId AND calculation_date = @date;
            """;

        cmd.Parameters.AddWithValue("@portfolioId", portfolioId);
        cmd.Parameters.AddWithValue("@date", calculationDate);
        cmd.Parameters.AddWithValue("@status", status);
        // Absent values become DBNull.Value because ADO.NET parameters do not accept a C# null.
        cmd.Parameters.AddWithValue("@duration", durationSeconds.HasValue ? durationSeconds.Value : DBNull.Value);
        cmd.Parameters.AddWithValue("@error", errorMessage ?? (object)DBNull.Value);

        await cmd.ExecuteNonQueryAsync(ct);
    }

    private async Task InsertMetricsAsync(Guid portfolioId, DateOnly calculationDate, decimal portfolioValue, decimal var95,
        decimal sharpe, decimal sortino, decimal volatility, decimal topFive, decimal hirschman,
        decimal maxPosition, int qualityScore, CancellationToken ct)
    {
        await using var connection = await _dataSource.OpenConnectionAsync(ct);
        await using var cmd = connection.CreateCommand();

        cmd.CommandText = """
            INSERT INTO risk_management.risk_metrics
                (portfolio_id, calculation_date, var_95_amount, var_95_percent, sharpe_ratio, sortino_ratio,
                 volatility_annualized, top_five_percent, hirschman_index, max_single_position, quality_score, published_at)
            VALUES (@portfolioId, @date, @var95, @var95Pct, @sharpe, @sortino, @vol, @top5, @hirsch, @maxPos, @quality, CURRENT_TIMESTAMP);
            """;

        cmd.Parameters.AddWithValue("@portfolioId", portfolioId);
        // Passed as a midnight DateTime, whereas the status update passes the DateOnly directly.
        cmd.Parameters.AddWithValue("@date", calculationDate.ToDateTime(TimeOnly.MinValue));
        cmd.Parameters.AddWithValue("@var95", var95);
        // A zero portfolio value throws DivideByZeroException here, which ExecuteAsync records as
        // Failed. Example: a VaR of 5,000 on a value of 200,000 gives 2.5.
        cmd.Parameters.AddWithValue("@var95Pct", var95 / portfolioValue * 100m);
        cmd.Parameters.AddWithValue("@sharpe", sharpe);
        cmd.Parameters.AddWithValue("@sortino", sortino);
        cmd.Parameters.AddWithValue("@vol", volatility);
        cmd.Parameters.AddWithValue("@top5", topFive);
        cmd.Parameters.AddWithValue("@hirsch", hirschman);
        cmd.Parameters.AddWithValue("@maxPos", maxPosition);
        cmd.Parameters.AddWithValue("@quality", qualityScore);

        await cmd.ExecuteNonQueryAsync(ct);
    }

    private async Task PublishMetricsEventAsync(Guid portfolioId, DateOnly calculationDate, CancellationToken ct)
    {
        var payload = System.Text.Json.JsonSerializer.Serialize(new
        {
            EventType = "PortfolioMetricsCalculated",
            PortfolioId = portfolioId,
            CalculationDate = calculationDate,
            PublishedAt = DateTime.UtcNow
        });

        await using var connection = await _dataSource.OpenConnectionAsync(ct);
        await using var cmd = connection.CreateCommand();

        cmd.CommandText = """
            INSERT INTO shared.outbox (aggregate_id, event_type, payload, published_at, correlation_id)
            VALUES (@aggregateId, 'PortfolioMetricsCalculated', @payload, CURRENT_TIMESTAMP, @correlationId);
            """;

        cmd.Parameters.AddWithValue("@aggregateId", portfolioId);
        cmd.Parameters.AddWithValue("@payload", payload);
        // A fresh GUID for each event, unrelated to any request's correlation id.
        cmd.Parameters.AddWithValue("@correlationId", Guid.NewGuid().ToString());

        await cmd.ExecuteNonQueryAsync(ct);
    }
}
