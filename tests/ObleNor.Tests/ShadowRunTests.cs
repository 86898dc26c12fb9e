/*
 * Exercises the shadow-run flow end to end and its pure helpers. The first test posts a run
 * through the HTTP API and reads the run row straight from the database. It polls that row until
 * it leaves Queued, checks the stored metrics against a session count taken from the krx_daily.csv
 * rows, then reads the same run back through the latest endpoint. The second test only checks that
 * the request validator refuses bad windows and phases. The third calls PhaseSegmentation,
 * FalseExitAnalyzer and ShadowRunJob.Gate directly with hand-built inputs and never touches the
 * host.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using ObleNor.Host.Jobs;
using ObleNor.Modules.ModelOperations.ShadowRun;
using static ObleNor.Modules.ModelOperations.ShadowRun.ReplayEngine;

namespace ObleNor.Tests;

/// <summary>
/// Tests in one xUnit collection share a single host fixture and its database, so each test uses a
/// fresh Guid model id to keep its rows apart from the others.
/// </summary>
[Collection(HostCollection.Name)]
public sealed class ShadowRunTests(HostFixture host)
{
    [Fact]
    public async Task Run_is_queued_computed_stored_and_read_back()
    {
        var client = await host.ClientAsync("quant@oblenor.test", "Quant");
        var modelId = Guid.NewGuid();
        // The answer is 202 Accepted with status Queued: the post only enqueues the run, and
        // computation happens later in a background job.
        var answer = await client.PostAsJsonAsync("/api/shadow-runs", new { modelId, windowStart = "2024-07-01", windowEnd = "2025-12-30", phaseFilter = "All" });
        Assert.Equal(HttpStatusCode.Accepted, answer.StatusCode);
        var queued = await answer.Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal("Queued", queued.GetProperty("status").GetString());
        var runId = queued.GetProperty("runId").GetGuid();
        // The run row already exists when the post returns, before any metric has been computed.
        Assert.Equal(modelId, await host.ScalarAsync<Guid>("select model_id from model_operations.shadow_run where run_id = $1", runId));

        // Polls at most 120 times at 500 ms, about a minute, while the status is still Queued. The
        // loop stops early on any other status, which the next assertion then requires to be
        // EvaluationComplete.
        for (var i = 0; i < 120 && await host.ScalarAsync<string>("select status from model_operations.shadow_run where run_id = $1", runId) == "Queued"; i++)
            await Task.Delay(500);

        Assert.Equal("EvaluationComplete", await host.ScalarAsync<string>("select status from model_operations.shadow_run where run_id = $1", runId));
        // Expected count: rows for symbol 005930 whose date column, a yyyymmdd string, lies
        // between 20240701 and 20251230 inclusive. Ordinal string comparison works here because
        // that format sorts the same way as the dates.
        var sessions = StubData.Rows("krx_daily.csv").Count(r => r[1] == "005930" && string.CompareOrdinal(r[0], "20251230") <= 0 && string.CompareOrdinal(r[0], "20240701") >= 0);
        Assert.Equal(sessions, await host.ScalarAsync<int>("select (metrics_json->>'tradingDays')::int from model_operations.shadow_run where run_id = $1", runId));
        Assert.Equal(sessions, await host.ScalarAsync<int>("select (phase_analysis_json->'sideways'->>'tradingDays')::int from model_operations.shadow_run where run_id = $1", runId));
        // Both the validation gates and the cost check fail for this data, yet the run still
        // reaches EvaluationComplete.
        Assert.False(await host.ScalarAsync<bool>("select (validation_gates_json->>'AllGatesPassed')::bool from model_operations.shadow_run where run_id = $1", runId));
        Assert.False(await host.ScalarAsync<bool>("select (cost_analysis_json->>'PassesTwoXPositive')::bool from model_operations.shadow_run where run_id = $1", runId));
        // Exactly one completion event must be written to the outbox for this run, matched by the
        // payload's entityId as text.
        Assert.Equal(1, await host.ScalarAsync<long>(
            "select count(*) from building_blocks.outbox_message where event_type = 'SHADOW_RUN_COMPLETED' and payload_json->>'entityId' = $1", runId.ToString()));

        // The API answers in camelCase, such as allGatesPassed, while the stored JSON queried
        // above uses AllGatesPassed.
        var latest = await client.GetFromJsonAsync<JsonElement>($"/api/shadow-runs/latest?modelId={modelId}");
        Assert.Equal(runId, latest.GetProperty("runId").GetGuid());
        Assert.Equal("EvaluationComplete", latest.GetProperty("status").GetString());
        Assert.Equal(sessions, latest.GetProperty("metrics").GetProperty("tradingDays").GetInt32());
        Assert.False(latest.GetProperty("validationGates").GetProperty("allGatesPassed").GetBoolean());
    }

    [Fact]
    public async Task Validator_refuses_a_short_window_and_an_unknown_phase()
    {
        var client = await host.ClientAsync("quant@oblenor.test", "Quant");
        var shortWindow = await client.PostAsJsonAsync("/api/shadow-runs", new { modelId = Guid.NewGuid(), windowStart = "2025-01-02", windowEnd = "2025-04-12", phaseFilter = "All" });
        Assert.Equal(HttpStatusCode.BadRequest, shortWindow.StatusCode);
        // 250 calendar days hold only about 170 trading sessions.
        var eightMonths = await client.PostAsJsonAsync("/api/shadow-runs", new { modelId = Guid.NewGuid(), windowStart = "2025-01-02", windowEnd = "2025-09-09", phaseFilter = "All" });
        Assert.Equal(HttpStatusCode.BadRequest, eightMonths.StatusCode);
        // The window is the same one the first test accepts, so only the phase name bullmarket can
        // cause this refusal.
        var unknownPhase = await client.PostAsJsonAsync("/api/shadow-runs", new { modelId = Guid.NewGuid(), windowStart = "2024-07-01", windowEnd = "2025-12-30", phaseFilter = "bullmarket" });
        Assert.Equal(HttpStatusCode.BadRequest, unknownPhase.StatusCode);
    }

    [Fact]
    public void Regimes_false_exits_and_gates_follow_their_rules()
    {
        // Ten consecutive calendar days from 2025-03-03. Giving every day the same return checks
        // each regime in isolation.
        var days = Enumerable.Range(0, 10).Select(i => new DateOnly(2025, 3, 3).AddDays(i)).ToList();
        PhaseBreakdownDto Segment(decimal daily) => PhaseSegmentation.Segment(days.Select(d => (d, daily)).ToList());
        // A constant positive return puts all 10 days in BullMarket, a negative one in BearMarket
        // and zero in Sideways.
        Assert.Equal(10, Segment(0.01m).BullMarket.TradingDays);
        Assert.Equal(10, Segment(-0.01m).BearMarket.TradingDays);
        Assert.Equal(10, Segment(0m).Sideways.TradingDays);

        var exitDay = new DateOnly(2025, 3, 3);
        Order Exit(DateOnly filled) => new(Guid.NewGuid(), filled, filled, "005930", SignalAction.Sell, 100, 70000m, 70000m);
        Signal Buy(DateOnly on) => new(Guid.NewGuid(), on, "005930", SignalAction.Buy, 0.9m, "reentry");
        // Exits fall on day 0, 100 and 200, with buys on day 10 and day 261. The test expects only
        // the first exit to count as false, reentered after 10 days, which gives an average of 10
        // days out and a success rate of 1 of 3 exits. A buy 61 days after an exit is not counted.
        var metrics = FalseExitAnalyzer.Analyze([Exit(exitDay), Exit(exitDay.AddDays(100)), Exit(exitDay.AddDays(200))],
            [Buy(exitDay.AddDays(10)), Buy(exitDay.AddDays(200 + 61))], []);
        Assert.Equal(1, metrics.FalseExitCount);
        Assert.Equal(1m / 3m, metrics.ReentrySuccessRate);
        Assert.Equal(10, metrics.AverageDaysOutOfPosition);

        ShadowRunMetrics Metrics(decimal pbo, decimal dsr) => new(0.1m, 1.5m, 1m, 0.1m, 0.5m, pbo, dsr, 252);
        var positive = new CostAnalysis(0.1m, 0.05m, true);
        // The gates are strict: a PBO of 0.19 passes, but 0.20 fails PboUnder20, and a DSR of 0.95
        // fails DsrAbove95 while 0.99 passes.
        Assert.True(ShadowRunJob.Gate(Metrics(0.19m, 0.99m), positive).AllGatesPassed);
        Assert.False(ShadowRunJob.Gate(Metrics(0.20m, 0.99m), positive).PboUnder20);
        Assert.False(ShadowRunJob.Gate(Metrics(0.10m, 0.95m), positive).DsrAbove95);
        // Good PBO and DSR still fail overall when the cost analysis carries false in its last
        // flag.
        Assert.False(ShadowRunJob.Gate(Metrics(0.10m, 0.99m), new CostAnalysis(0.01m, -0.01m, false)).AllGatesPassed);
    }
}
