/*
 * Exposes two HTTP routes for portfolio stress tests, both limited to the RiskAnalyst role. The
 * POST route passes the scenario to IStressTestService, which records and queues the test. It
 * replies 202 with the new id and uses the request's trace identifier as the correlation id. The
 * GET route reads the row directly from stress_test_results and returns it only once its status is
 * Completed.
 */
using FastEndpoints;
using Microsoft.AspNetCore.Authorization;
using System.Text.Json;

namespace ObleNor.Host.Features.Portfolio;

// Request DTO: Schedule Stress Test
public sealed class TriggerStressTestRequest
{
    /// <summary>
    /// Defaults to bear when the body omits it. Nothing checks the value here; the job accepts only
    /// bull, bear, rateShock and volSpike and fails on anything else.
    /// </summary>
    public string ScenarioId { get; set; } = "bear"; // Scenario ID: bear, bull, crash
}

// Response DTO (202 Accepted for async queuing)
public sealed class StressTestResponse
{
    public Guid StressTestId { get; set; }
    public string Status { get; set; } = "Queued";
    public string ScenarioId { get; set; } = "";
    public string CorrelationId { get; set; } = "";
    public DateTime QueuedAt { get; set; }
}

// Response DTO: Get Stress Result
public sealed class GetStressResultResponse
{
    public Guid StressTestId { get; set; }
    public string ScenarioId { get; set; } = "";
    public decimal PortfolioLoss { get; set; }
    public decimal PortfolioLossPercent { get; set; }
    public decimal BaselineVAR { get; set; }
    public decimal StressedVAR { get; set; }
    public DateTime CompletedAt { get; set; }
}

// Endpoint: Schedule Stress Test
public sealed class TriggerStressTestEndpoint : Endpoint<TriggerStressTestRequest, StressTestResponse>
{
    private readonly IStressTestService _stressService;

    public TriggerStressTestEndpoint(IStressTestService stressService)
    {
        _stressService = stressService;
    }

    public override void Configure()
    {
        Post("/api/portfolio/{portfolioId}/stress");
        Roles("RiskAnalyst");
    }

    public override async Task HandleAsync(TriggerStressTestRequest req, CancellationToken ct)
    {
        var portfolioIdStr = Route<string>("portfolioId")!;
        if (!Guid.TryParse(portfolioIdStr, out var portfolioId))
        {
            ThrowError("Invalid portfolio ID");
            return;
        }

        // The trace identifier doubles as the correlation id. The same value is stored with the
        // test row and passed to the queued job, linking the response, the record and the job.
        var correlationId = HttpContext.TraceIdentifier;

        // Queue stress test to Hangfire
        var stressTest = await _stressService.ScheduleStressTestAsync(
            portfolioId,
            req.ScenarioId,
            correlationId,
            ct);

        // Return 202 Accepted with test ID
        HttpContext.Response.StatusCode = 202; // Accepted
        HttpContext.Response.ContentType = "application/json";

        // QueuedAt comes from the server clock after scheduling; it is not read back from the
        // stored row.
        await HttpContext.Response.WriteAsync(
            JsonSerializer.Serialize(new StressTestResponse
            {
                StressTestId = stressTest,
                Status = "Queued",
                ScenarioId = req.ScenarioId,
                CorrelationId = correlationId,
                QueuedAt = DateTime.UtcNow
            }), ct);
    }
}

// Endpoint: Get Stress Result
public sealed class GetStressResultEndpoint : EndpointWithoutRequest<GetStressResultResponse>
{
    private readonly Npgsql.NpgsqlDataSource _dataSource;

    public GetStressResultEndpoint(Npgsql.NpgsqlDataSource dataSource)
    {
        _dataSource = dataSource;
    }

    public override void Configure()
    {
        Get("/api/portfolio/{portfolioId}/stress/{stressTestId}");
        Roles("RiskAnalyst");
    }

    public override async Task HandleAsync(CancellationToken ct)
    {
        // If either id fails to parse, including a missing route value, the request is rejected
        // before any database work.
        if (!Guid.TryParse(Route<string>("portfolioId"), out var portfolioId) ||
            !Guid.TryParse(Route<string>("stressTestId"), out var stressTestId))
        {
            ThrowError("Invalid portfolio or stress test ID");
            return;
        }

        await using var connection = await _dataSource.OpenConnectionAsync(ct);
        // Only the two VAR columns are aliased. Their aliases are in double quotes so PostgreSQL
        // keeps the capitals and they match BaselineVAR and StressedVAR exactly.
        var result = await Dapper.SqlMapper.QueryFirstOrDefaultAsync<GetStressResultResponse>(connection,
            """
            SELECT stress_test_id, scenario_id, portfolio_loss, portfolio_loss_percent,
                   baseline_var AS "BaselineVAR", stressed_var AS "StressedVAR", completed_at
            FROM risk_management.stress_test_results
            WHERE portfolio_id = @portfolioId AND stress_test_id = @stressTestId AND status = 'Completed'
            """, new { portfolioId, stressTestId });
        // Null when the test does not exist, belongs to another portfolio, or is still Queued or
        // Failed. All of these cases answer 404.
        if (result is null)
        {
            await Send.NotFoundAsync(ct);
            return;
        }

        await Send.OkAsync(result, ct);
    }
}
