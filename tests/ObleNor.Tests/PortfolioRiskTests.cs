/*
 * Tests for the portfolio risk features. Raw rows in the risk_management tables stand in for
 * positions, alerts, metrics and stress results, and the endpoints, jobs and pure policy classes
 * are checked against hand-worked numbers. Each test uses a fresh portfolio id, so rows left by
 * other tests never reach its queries. The stress test is queued over HTTP and polled until its
 * result appears; the escalation and risk-calculation jobs are run once from a DI scope.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using ObleNor.Host.Features.Portfolio;
using ObleNor.Modules.ModelOperations.Domain;

namespace ObleNor.Tests;

[Collection(HostCollection.Name)]
public sealed class PortfolioRiskTests(HostFixture host)
{
    /// <summary>
    /// Inserts one positions row per tuple without naming columns, so it relies on the table's
    /// column order. With no tuples, the returned id has no positions.
    /// </summary>
    private async Task<Guid> PortfolioAsync(params (string Symbol, string AssetClass, decimal Quantity, decimal Price)[] positions)
    {
        var id = Guid.NewGuid();
        foreach (var p in positions)
            await host.ExecAsync("insert into risk_management.portfolio_positions values ($1, $2, $3, $4, $5)", id, p.Symbol, p.AssetClass, p.Quantity, p.Price);
        return id;
    }

    /// <summary>
    /// Writes a VAR95 alert with value 12 over threshold 10, triggered age ago. When removed is
    /// true, removed_at and resolved_at are set to now; otherwise both stay null. ContinueWith
    /// hands back the new id once the insert task ends.
    /// </summary>
    private Task<Guid> AlertAsync(Guid portfolio, string status, TimeSpan age, bool removed = false)
    {
        var id = Guid.NewGuid();
        return host.ExecAsync("""
            insert into risk_management.risk_alerts (alert_id, portfolio_id, threshold_type, status, current_value, threshold_value, message, triggered_at, removed_at, resolved_at)
            values ($1, $2, 'VAR95', $3, 12, 10, 'VaR above limit', now() - $4, case when $5 then now() end, case when $5 then now() end)
            """, id, portfolio, status, age, removed).ContinueWith(_ => id);
    }

    /// <summary>
    /// Writes today's metrics row. Only the VaR amount, the annualized volatility and the top-five
    /// share vary; the other figures are fixed.
    /// </summary>
    private Task MetricsAsync(Guid portfolio, decimal var95, decimal volatility, decimal topFive) => host.ExecAsync("""
        insert into risk_management.risk_metrics (portfolio_id, calculation_date, var_95_amount, var_95_percent, sharpe_ratio, sortino_ratio,
            volatility_annualized, top_five_percent, hirschman_index, max_single_position, quality_score, published_at)
        values ($1, current_date, $2, 5, 1.2, 1.5, $3, $4, 0.5, 50, 100, now())
        """, portfolio, var95, volatility, topFive);

    [Fact]
    public async Task Alerts_are_listed_active_and_resolved_and_a_bad_id_is_refused()
    {
        var portfolio = Guid.NewGuid();
        // A Warning alert that was never removed, and a Resolved alert with removed and resolved
        // times. Each must show up in exactly one of the two lists.
        var active = await AlertAsync(portfolio, "Warning", TimeSpan.FromMinutes(1));
        var resolved = await AlertAsync(portfolio, "Resolved", TimeSpan.FromHours(1), removed: true);
        Assert.Equal(HttpStatusCode.Unauthorized, (await host.Factory.CreateClient().GetAsync($"/api/portfolio/{portfolio}/alerts")).StatusCode);
        var client = await host.ClientAsync("risk@oblenor.test", "RiskAnalyst");

        var alerts = await client.GetFromJsonAsync<JsonElement>($"/api/portfolio/{portfolio}/alerts");
        Assert.Equal([active], alerts.GetProperty("ActiveAlerts").EnumerateArray().Select(a => a.GetProperty("AlertId").GetGuid()).ToList());
        Assert.Equal([resolved], alerts.GetProperty("ResolvedAlerts").EnumerateArray().Select(a => a.GetProperty("AlertId").GetGuid()).ToList());
        // A route segment that is not a Guid answers 400 rather than 404.
        Assert.Equal(HttpStatusCode.BadRequest, (await client.GetAsync("/api/portfolio/not-a-guid/alerts")).StatusCode);
    }

    [Fact]
    public async Task Escalation_moves_initial_to_warning_after_two_minutes_and_warning_to_critical_after_five()
    {
        var portfolio = Guid.NewGuid();
        // The ages sit either side of each threshold: Initial at 3 minutes is past two, Initial at
        // 1 minute is not, and Warning at 6 minutes is past five.
        var initialOld = await AlertAsync(portfolio, "Initial", TimeSpan.FromMinutes(3));
        var initialNew = await AlertAsync(portfolio, "Initial", TimeSpan.FromMinutes(1));
        var warningOld = await AlertAsync(portfolio, "Warning", TimeSpan.FromMinutes(6));

        // The job is resolved from a DI scope and run once. Results are read back per alert id,
        // because other tests' alerts share the table.
        using (var scope = host.Services.CreateScope())
            await scope.ServiceProvider.GetRequiredService<IAlertEscalationJob>().ExecuteAsync(CancellationToken.None);

        Task<string?> StatusAsync(Guid id) => host.ScalarAsync<string>("select status from risk_management.risk_alerts where alert_id = $1", id);
        Assert.Equal("Warning", await StatusAsync(initialOld));
        Assert.Equal("Initial", await StatusAsync(initialNew));
        Assert.Equal("Critical", await StatusAsync(warningOld));
    }

    [Fact]
    public async Task Dashboard_joins_positions_metrics_stress_and_alerts_into_a_health_score()
    {
        // 100 × 600 = 60,000 in equities and 40 × 1,000 = 40,000 in bonds, a total of 100,000 with
        // weights of 60% and 40%.
        var portfolio = await PortfolioAsync(("EQ1", "Equities", 100, 600m), ("BOND1", "Bonds", 40, 1000m));
        // Volatility is stored as the fraction 0.30 and must come back on the dashboard as 30
        // percent; top five is 100.
        await MetricsAsync(portfolio, 9000m, 0.30m, 100m);
        await host.ExecAsync("""
            insert into risk_management.stress_test_results (stress_test_id, portfolio_id, scenario_id, run_date, correlation_id, status, portfolio_loss_percent, stressed_var, completed_at)
            values ($1, $2, 'bear', current_date, 'c', 'Completed', -22, 11000, now())
            """, Guid.NewGuid(), portfolio);
        // Only one alert, a Critical one, feeds the score's alert penalty.
        await AlertAsync(portfolio, "Critical", TimeSpan.FromMinutes(10));
        Assert.Equal(HttpStatusCode.Unauthorized, (await host.Factory.CreateClient().GetAsync($"/api/dashboard/risk?portfolioId={portfolio}")).StatusCode);
        var client = await host.ClientAsync("risk@oblenor.test", "RiskAnalyst");

        var dashboard = await client.GetFromJsonAsync<JsonElement>($"/api/dashboard/risk?portfolioId={portfolio}");
        Assert.Equal(100000m, dashboard.GetProperty("Portfolio").GetProperty("TotalValue").GetDecimal());
        // Ordering by symbol gives BOND1 then EQ1, that is 40 then 60, and Reverse turns this into
        // [60, 40].
        Assert.Equal([60m, 40m], dashboard.GetProperty("Portfolio").GetProperty("Positions").EnumerateArray()
            .OrderBy(p => p.GetProperty("Symbol").GetString()).Select(p => p.GetProperty("WeightPercent").GetDecimal()).Reverse().ToList());
        Assert.Equal(30m, dashboard.GetProperty("RiskMetrics").GetProperty("VolatilityPercent").GetDecimal());
        // 100 - 20 (top five over 70) - 15 (volatility over 25) - 15 (one critical alert)
        Assert.Equal(50, dashboard.GetProperty("HealthScore").GetInt32());
        // The bear stress result with a 22% loss must produce an insight that starts with the
        // scenario id.
        Assert.Contains(dashboard.GetProperty("RiskInsights").EnumerateArray(), i => i.GetString()!.StartsWith("Significant downside risk: bear"));

        // An unknown portfolio answers 400 with a message rather than 404.
        var missing = await client.GetAsync($"/api/dashboard/risk?portfolioId={Guid.NewGuid()}");
        Assert.Equal(HttpStatusCode.BadRequest, missing.StatusCode);
        Assert.Contains("Portfolio not found", await missing.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Bear_stress_test_stores_the_policy_loss_and_reads_it_back()
    {
        // Two positions of 100,000 each, with a baseline VaR of 10,000.
        var portfolio = await PortfolioAsync(("EQ1", "Equities", 100, 1000m), ("BOND1", "Bonds", 100, 1000m));
        await MetricsAsync(portfolio, 10000m, 0.1m, 100m);
        var client = await host.ClientAsync("risk@oblenor.test", "RiskAnalyst");

        // The POST only queues the run and answers 202 with the id; the result is computed in the
        // background.
        var queued = await client.PostAsJsonAsync($"/api/portfolio/{portfolio}/stress", new { scenarioId = "bear" });
        Assert.Equal(HttpStatusCode.Accepted, queued.StatusCode);
        var testId = (await queued.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("StressTestId").GetGuid();

        HttpResponseMessage result;
        var i = 0;
        // The loop polls until the answer is no longer 404. The counter is checked after each
        // request, so there are at most 61 requests; if the result never appears, the body read
        // below fails.
        while ((result = await client.GetAsync($"/api/portfolio/{portfolio}/stress/{testId}")).StatusCode == HttpStatusCode.NotFound && i++ < 60)
            await Task.Delay(500);
        var stored = await result.Content.ReadFromJsonAsync<JsonElement>();
        // Equities 100,000 fall 20%, bonds 100,000 gain 1.5%: a loss of 18,500 or 9.25%.
        Assert.Equal(-18500m, stored.GetProperty("portfolioLoss").GetDecimal());
        Assert.Equal(-9.25m, stored.GetProperty("portfolioLossPercent").GetDecimal());
        Assert.Equal(10000m, stored.GetProperty("baselineVAR").GetDecimal());
        // 10,925 is the 10,000 baseline scaled by 1 + 9.25%, the loss percentage above.
        Assert.Equal(10925m, stored.GetProperty("stressedVAR").GetDecimal());
    }

    [Fact]
    public async Task Risk_calculation_stores_metrics_from_the_positions_and_their_closes()
    {
        // 100 × 80,000 = 8,000,000 and 10 × 150,000 = 1,500,000, a total of 9,500,000.
        var portfolio = await PortfolioAsync(("005930", "Equities", 100, 80000m), ("000660", "Equities", 10, 150000m));
        var day = new DateOnly(2026, 6, 30);
        // A Queued job row for the day is seeded, and the job must move it to Completed.
        await host.ExecAsync("insert into risk_management.risk_calculation_jobs (portfolio_id, calculation_date, status) values ($1, $2, 'Queued')", portfolio, day);

        using (var scope = host.Services.CreateScope())
            await scope.ServiceProvider.GetRequiredService<IRiskCalculationJob>().ExecuteAsync(portfolio, day, CancellationToken.None);

        Assert.Equal("Completed", await host.ScalarAsync<string>("select status from risk_management.risk_calculation_jobs where portfolio_id = $1", portfolio));
        Assert.True(await host.ScalarAsync<decimal>("select var_95_amount from risk_management.risk_metrics where portfolio_id = $1", portfolio) > 0m);
        Assert.True(await host.ScalarAsync<decimal>("select volatility_annualized from risk_management.risk_metrics where portfolio_id = $1", portfolio) > 0m);
        // 8,000,000 of 9,500,000 in one position
        Assert.Equal(84.21m, await host.ScalarAsync<decimal>("select max_single_position from risk_management.risk_metrics where portfolio_id = $1", portfolio));
        // Exactly one PortfolioMetricsCalculated event must be written for the portfolio.
        Assert.Equal(1, await host.ScalarAsync<long>("select count(*) from shared.outbox where event_type = 'PortfolioMetricsCalculated' and aggregate_id = $1", portfolio));
    }

    [Fact]
    public void Policies_weigh_shock_score_and_measure_risk()
    {
        // A is 30 × 100 = 3,000, B is 10 × 700 = 7,000 and C has quantity 0, so the total is
        // 10,000. C drops out, and the weights come back largest first.
        var snapshot = PortfolioPolicy.AggregatePortfolio(Guid.NewGuid(), new DateOnly(2026, 1, 2),
            [new Position("A", 30, 100m), new Position("B", 10, 700m), new Position("C", 0, 50m)]);
        var weights = PortfolioPolicy.CalculateCurrentWeights(snapshot);
        Assert.Equal([("B", 70m), ("A", 30m)], weights.Select(w => (w.Symbol, w.WeightPercent)).ToList());

        // The mapping puts A in Bonds and every other symbol in Crypto. The losses match a 20%
        // fall on B's 7,000 and a 1.5% rise on A's 3,000.
        var stressed = StressTestingPolicy.ApplyScenarioShock(weights, StressTestingPolicy.GetBearScenario(), s => s == "A" ? "Bonds" : "Crypto");
        Assert.Equal(-1400m, stressed.Single(p => p.Symbol == "B").Loss);
        Assert.Equal(45m, stressed.Single(p => p.Symbol == "A").Loss);

        // With no penalty triggered and no alerts, the score is the full 100.
        var calm = new RiskMetricsSnapshot(0, 1, 1, 10, 40, 20);
        Assert.Equal(100, DashboardPolicy.CalculateHealthScore(calm, []));
        // Top five of 80 (over 70), volatility of 30 (over 25) and five Critical alerts push the
        // penalties to at least 100, so the score bottoms out at 0.
        Assert.Equal(0, DashboardPolicy.CalculateHealthScore(calm with { TopFivePercent = 80, VolatilityPercent = 30 },
            Enumerable.Range(0, 5).Select(_ => new ActiveAlert(Guid.NewGuid(), "VAR95", 1, "Critical", "")).ToList()));

        // 41 prices alternating between 100 and 101 give 40 returns.
        var prices = Enumerable.Range(0, 41).Select(i => 100m * (i % 2 == 0 ? 1m : 1.01m)).ToList();
        var returns = RiskMetricsPolicy.CalculateReturns(prices);
        Assert.Equal(40, returns.SampleSize);
        Assert.True(RiskMetricsPolicy.CalculateVAR95(returns, 1_000_000m) > 0m);
        // The first 30 prices give 29 returns and a VaR of 0, while 40 returns above give a
        // positive VaR.
        Assert.Equal(0m, RiskMetricsPolicy.CalculateVAR95(RiskMetricsPolicy.CalculateReturns(prices.Take(30).ToList()), 1_000_000m));
        // Oldest first: only the latest 252 returns count, so a calm last year hides an early storm.
        var stormThenCalm = Enumerable.Range(0, 400).Select(i => i < 140 && i % 2 == 1 ? 101m : 100m).ToList();
        // 400 prices give 399 returns. The last 252 returns run from price 147 to price 399, all
        // of which are 100, so every counted return is zero.
        Assert.Equal(0m, RiskMetricsPolicy.CalculateVAR95(RiskMetricsPolicy.CalculateReturns(stormThenCalm), 1_000_000m));
        // 60 steadily rising prices from 100 to 159 must give a positive Sharpe ratio.
        Assert.True(RiskMetricsPolicy.CalculateSharpe(RiskMetricsPolicy.CalculateReturns(Enumerable.Range(0, 60).Select(i => 100m + i).ToList())) > 0m);
    }
}
