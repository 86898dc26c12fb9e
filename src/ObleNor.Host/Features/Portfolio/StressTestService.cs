/*
 * Records a stress-test request and runs it later through Hangfire. StressTestService inserts a
 * Queued row in stress_test_results and enqueues IStressTestJob with the same test id, portfolio,
 * scenario and correlation id. StressTestJobHandler picks the scenario's shocks and revalues the
 * portfolio's positions by asset class. It compares the result against the latest stored VaR and
 * writes the outcome into that row as Completed. On any error the handler sets the row to Failed
 * and rethrows.
 */
using Dapper;
using Hangfire;
using Npgsql;
using ObleNor.Modules.ModelOperations.Domain;

namespace ObleNor.Host.Features.Portfolio;

// Service: Queue stress test to Hangfire
public class StressTestService : IStressTestService
{
    private readonly NpgsqlDataSource _dataSource;
    private readonly IBackgroundJobClient _jobClient;

    public StressTestService(NpgsqlDataSource dataSource, IBackgroundJobClient jobClient)
    {
        _dataSource = dataSource;
        _jobClient = jobClient;
    }

    public async Task<Guid> ScheduleStressTestAsync(
        Guid portfolioId,
        string scenarioId,
        string correlationId,
        CancellationToken ct)
    {
        // Generated here so the same id can be stored in the row, passed to the job and returned
        // to the caller.
        var testId = Guid.NewGuid();

        // Store test record in database
        await using var connection = await _dataSource.OpenConnectionAsync(ct);
        await using var cmd = connection.CreateCommand();

        cmd.CommandText = """
            INSERT INTO risk_management.stress_test_results
                (stress_test_id, portfolio_id, scenario_id, run_date, correlation_id, status)
            VALUES (@testId, @portfolioId, @scenarioId, CURRENT_DATE, @correlationId, 'Queued');
            """;

        cmd.Parameters.AddWithValue("@testId", testId);
        cmd.Parameters.AddWithValue("@portfolioId", portfolioId);
        cmd.Parameters.AddWithValue("@scenarioId", scenarioId);
        cmd.Parameters.AddWithValue("@correlationId", correlationId);

        // The row is written before the job is enqueued, so the job's UPDATE has a row to change.
        // If enqueueing throws afterwards, the row stays Queued.
        await cmd.ExecuteNonQueryAsync(ct);

        // Queue job to Hangfire (durable, fire-and-forget)
        _jobClient.Enqueue<IStressTestJob>(j =>
            j.ExecuteAsync(testId, portfolioId, scenarioId, correlationId, CancellationToken.None));

        return testId;
    }
}

// Job Handler: Execute stress test
public class StressTestJobHandler : IStressTestJob
{
    private readonly NpgsqlDataSource _dataSource;

    public StressTestJobHandler(NpgsqlDataSource dataSource)
    {
        _dataSource = dataSource;
    }

    public async Task ExecuteAsync(
        Guid stressTestId,
        Guid portfolioId,
        string scenarioId,
        string correlationId,
        CancellationToken ct)
    {
        try
        {
            // Step 1: Revalue the positions under the scenario's shocks by asset class
            var shocks = scenarioId switch
            {
                "bull" => StressTestingPolicy.GetBullScenario(),
                "bear" => StressTestingPolicy.GetBearScenario(),
                "rateShock" => StressTestingPolicy.GetRateShockScenario(),
                "volSpike" => StressTestingPolicy.GetVolSpikeScenario(),
                _ => throw new ArgumentOutOfRangeException(nameof(scenarioId), scenarioId, "Unknown stress scenario")
            };

            await using var connection = await _dataSource.OpenConnectionAsync(ct);
            var positions = (await connection.QueryAsync<(string Symbol, string AssetClass, decimal Quantity, decimal MarketPrice)>(
                "SELECT symbol, asset_class, quantity, market_price FROM risk_management.portfolio_positions WHERE portfolio_id = @portfolioId",
                new { portfolioId })).ToList();
            // Maps each symbol to its asset class for the shock lookup. A symbol that appears
            // twice in the portfolio makes ToDictionary throw.
            var assetClasses = positions.ToDictionary(p => p.Symbol, p => p.AssetClass);
            // The snapshot date is today's UTC date, not the row's run_date.
            var snapshot = PortfolioPolicy.AggregatePortfolio(portfolioId, DateOnly.FromDateTime(DateTime.UtcNow),
                positions.Select(p => new Position(p.Symbol, p.Quantity, p.MarketPrice)).ToList());
            // Shocks apply to each position's weight, using the map above to find that symbol's
            // asset class.
            var stressed = StressTestingPolicy.ApplyScenarioShock(
                PortfolioPolicy.CalculateCurrentWeights(snapshot), shocks, symbol => assetClasses[symbol]);

            // Step 2: Calculate portfolio loss against the latest VaR
            var baselineVar = await connection.QueryFirstOrDefaultAsync<decimal?>(
                "SELECT var_95_amount FROM risk_management.risk_metrics WHERE portfolio_id = @portfolioId ORDER BY calculation_date DESC, published_at DESC LIMIT 1",
                new { portfolioId }) ?? 0m;
            var result = StressTestingPolicy.CalculateStressResult(scenarioId, snapshot.TotalMarketValue, baselineVar, stressed);

            // Step 3: Update test record with results
            await using var cmd = connection.CreateCommand();

            cmd.CommandText = """
                UPDATE risk_management.stress_test_results
                SET status = 'Completed', portfolio_loss = @lossAmount, portfolio_loss_percent = @loss,
                    baseline_var = @baselineVar, stressed_var = @stressedVar, completed_at = CURRENT_TIMESTAMP
                WHERE stress_test_id = @testId;
                """;

            // Only the row with this id changes; the portfolio is not checked again here.
            cmd.Parameters.AddWithValue("@testId", stressTestId);
            cmd.Parameters.AddWithValue("@lossAmount", result.PortfolioLoss);
            cmd.Parameters.AddWithValue("@loss", result.PortfolioLossPercent);
            cmd.Parameters.AddWithValue("@baselineVar", result.BaselineVAR);
            cmd.Parameters.AddWithValue("@stressedVar", result.StressedVAR);

            await cmd.ExecuteNonQueryAsync(ct);
        }
        catch (Exception)
        {
            // Mark test as failed
            await using var connection = await _dataSource.OpenConnectionAsync(ct);
            await using var cmd = connection.CreateCommand();

            cmd.CommandText = """
                UPDATE risk_management.stress_test_results
                SET status = 'Failed' WHERE stress_test_id = @testId;
                """;

            cmd.Parameters.AddWithValue("@testId", stressTestId);

            await cmd.ExecuteNonQueryAsync(ct);
            // Rethrowing after the Failed update lets Hangfire record the job as failed.
            throw;
        }
    }
}
