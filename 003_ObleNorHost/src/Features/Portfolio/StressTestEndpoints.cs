using Hangfire;
using Npgsql;

namespace ObleNor.Host.Features.Portfolio;

// Service: Queue stress test to Hangfire (Feature 06.02)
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

        await cmd.ExecuteNonQueryAsync(ct);

        // Queue job to Hangfire (durable, fire-and-forget)
        _jobClient.Enqueue<IStressTestJob>(j =>
            j.ExecuteAsync(testId, portfolioId, scenarioId, correlationId, CancellationToken.None));

        return testId;
    }
}

// Job Handler: Execute stress test (Feature 06.03)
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
            // Step 1: Simulate position revaluation under scenario conditions
            await Task.Delay(2000, ct); // Simulate calculation time

            // Step 2: Calculate portfolio loss from scenario
            var portfolioLoss = scenarioId == "bear" ? -20.0m : 0m; // Bear scenario: -20% loss

            // Step 3: Update test record with results
            await using var connection = await _dataSource.OpenConnectionAsync(ct);
            await using var cmd = connection.CreateCommand();

            cmd.CommandText = """
                UPDATE risk_management.stress_test_results
                SET status = 'Completed', portfolio_loss_percent = @loss, completed_at = CURRENT_TIMESTAMP
                WHERE stress_test_id = @testId;
                """;

            cmd.Parameters.AddWithValue("@testId", stressTestId);
            cmd.Parameters.AddWithValue("@loss", portfolioLoss);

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
            throw;
        }
    }
}
