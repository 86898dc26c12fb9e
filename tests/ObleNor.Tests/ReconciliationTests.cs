/*
 * Tests for trade reconciliation, driven over HTTP as the Operations role. Each posted trade
 * updates the holding for its security, writes a reconciliation log and adds outbox events; the
 * tests read these back through the holdings, mismatches and daily-report endpoints and through
 * direct SQL. A fresh security id per test keeps holdings apart, and daily report counts are
 * compared before and after because other tests add logs too. A pure test pins the mismatch
 * detector's thresholds and the weighted average cost.
 */
using System.Net.Http.Json;
using System.Text.Json;
using ObleNor.Modules.ModelOperations.PortfolioReconciliation;

namespace ObleNor.Tests;

[Collection(HostCollection.Name)]
public sealed class ReconciliationTests(HostFixture host)
{
    private Task<HttpClient> OperationsAsync() => host.ClientAsync("ops@oblenor.test", "Operations");

    /// <summary>
    /// Approved and executed prices are equal, so only the quantity can differ. The trade date is
    /// yesterday and both settlement dates are today, which keeps settlement on time. The endpoint
    /// must answer 204.
    /// </summary>
    private async Task ReconcileAsync(Guid securityId, int executed, decimal price, int approved)
    {
        // Midnight UTC today.
        var day = DateTime.UtcNow.Date;
        var answer = await (await OperationsAsync()).PostAsJsonAsync("/reconciliation/reconcile-trade", new
        {
            tradeId = Guid.NewGuid(), securityId, executedQuantity = executed, executedPrice = price,
            approvedQuantity = approved, approvedPrice = price, tradeDate = day.AddDays(-1),
            expectedSettlementDate = day, actualSettlementDate = day, correlationId = Guid.NewGuid(),
        });
        Assert.Equal(System.Net.HttpStatusCode.NoContent, answer.StatusCode);
    }

    private async Task<JsonElement?> HoldingAsync(Guid securityId)
    {
        var holdings = await (await OperationsAsync()).GetFromJsonAsync<JsonElement>("/reconciliation/holdings");
        return holdings.GetProperty("items").EnumerateArray().Cast<JsonElement?>()
            .FirstOrDefault(h => h!.Value.GetProperty("securityId").GetGuid() == securityId);
    }

    [Fact]
    public async Task Two_buys_give_the_weighted_average_holding_without_mismatch()
    {
        var security = Guid.NewGuid();
        // 100 at 10 and 100 at 20 cost 1,000 + 2,000 = 3,000 for 200 units, an average of 15.
        await ReconcileAsync(security, 100, 10m, 100);
        await ReconcileAsync(security, 100, 20m, 100);
        // The anonymous trade is refused with 401 and changes nothing, so the holding below still
        // reflects the two trades.
        var anonymous = await host.Factory.CreateClient().PostAsJsonAsync("/reconciliation/reconcile-trade", new
        {
            tradeId = Guid.NewGuid(), securityId = security, executedQuantity = 100, executedPrice = 30m, approvedQuantity = 100, approvedPrice = 30m,
        });
        Assert.Equal(System.Net.HttpStatusCode.Unauthorized, anonymous.StatusCode);

        var holding = (await HoldingAsync(security))!.Value;
        Assert.Equal(200, holding.GetProperty("quantity").GetInt32());
        Assert.Equal(15m, holding.GetProperty("weightedAvgCost").GetDecimal());
        Assert.Equal(3000m, holding.GetProperty("totalCostBasis").GetDecimal());
        Assert.Equal(0, await host.ScalarAsync<long>("""
            select count(*) from portfolio_management.reconciliation_logs l join portfolio_management.holdings h on h.id = l.holding_id
            where h.security_id = $1 and l.mismatch_detected
            """, security));
        // Each accepted trade writes one TradeReconciled event, found by the SecurityId inside its
        // JSON payload.
        Assert.Equal(2, await host.ScalarAsync<long>(
            "select count(*) from building_blocks.outbox_message where event_type = 'TradeReconciled' and payload_json->>'SecurityId' = $1", security.ToString()));
    }

    [Fact]
    public async Task Short_fill_is_a_quantity_mismatch_listed_and_counted_in_the_daily_report()
    {
        Assert.Equal(System.Net.HttpStatusCode.Unauthorized, (await host.Factory.CreateClient().GetAsync("/reconciliation/mismatches")).StatusCode);
        var client = await OperationsAsync();
        // The daily report is read before the trade, because it also counts other tests' logs;
        // only the change is asserted.
        var before = await client.GetFromJsonAsync<JsonElement>("/reconciliation/report/daily");
        var security = Guid.NewGuid();
        // 90 are executed against 100 approved, a 10% shortfall.
        await ReconcileAsync(security, 90, 50m, 100);

        var holdingId = await host.ScalarAsync<Guid>("select id from portfolio_management.holdings where security_id = $1", security);
        var mismatches = await client.GetFromJsonAsync<JsonElement>("/reconciliation/mismatches");
        var mine = mismatches.GetProperty("items").EnumerateArray().Single(m => m.GetProperty("holdingId").GetGuid() == holdingId);
        Assert.Equal("QuantityVariance(High)", mine.GetProperty("mismatchReason").GetString());
        // The holding takes the executed 90, not the approved 100.
        Assert.Equal(90, mine.GetProperty("quantityAfter").GetInt32());

        var after = await client.GetFromJsonAsync<JsonElement>("/reconciliation/report/daily");
        Assert.Equal(before.GetProperty("mismatchesByHighSeverity").GetInt32() + 1, after.GetProperty("mismatchesByHighSeverity").GetInt32());
        Assert.Equal(before.GetProperty("totalLogsProcessed").GetInt32() + 1, after.GetProperty("totalLogsProcessed").GetInt32());
        // The mismatch also writes exactly one ReconciliationMismatchAlert for the holding.
        Assert.Equal(1, await host.ScalarAsync<long>(
            "select count(*) from building_blocks.outbox_message where event_type = 'ReconciliationMismatchAlert' and payload_json->>'HoldingId' = $1",
            holdingId.ToString()));
    }

    [Fact]
    public async Task Holding_sold_in_full_leaves_the_open_holdings()
    {
        var security = Guid.NewGuid();
        await ReconcileAsync(security, 50, 30m, 50);
        Assert.NotNull(await HoldingAsync(security));
        // Negative quantities sell all 50 units. The holding then leaves the open list, and the
        // different sale price raises no mismatch.
        await ReconcileAsync(security, -50, 35m, -50);
        Assert.Null(await HoldingAsync(security));
        Assert.Equal(0, await host.ScalarAsync<long>("""
            select count(*) from portfolio_management.reconciliation_logs l join portfolio_management.holdings h on h.id = l.holding_id
            where h.security_id = $1 and l.mismatch_detected
            """, security));
    }

    [Fact]
    public void Detector_thresholds_and_weighted_average_cost()
    {
        var detector = new MismatchDetector();
        var day = new DateTime(2026, 3, 10, 0, 0, 0, DateTimeKind.Utc);
        // Every case shares a trade date two days before day and an expected settlement on day;
        // only the mismatch types are compared.
        List<MismatchType> Detect(int approvedQty, int executedQty, decimal approvedPrice, decimal executedPrice, DateTime? settled, decimal ledger, decimal calculated, DateTime now) =>
            detector.DetectMismatches(approvedQty, executedQty, approvedPrice, executedPrice, day.AddDays(-2), day, settled, ledger, calculated, now).Select(m => m.Type).ToList();

        // Every difference here stays within tolerance: 1,001 against 1,000, a price 2% off,
        // settlement two days late, and a cost basis 0.01 off.
        Assert.Empty(Detect(1000, 1001, 100m, 102m, day.AddDays(2), 10m, 10.01m, day));
        // 1,002 against 1,000 is flagged, where 1,001 was not.
        Assert.Equal([MismatchType.QuantityVariance], Detect(1000, 1002, 100m, 100m, day, 0, 0, day));
        // A price 2.5% off is flagged, where 2% was not.
        Assert.Equal([MismatchType.PriceVariance], Detect(10, 10, 100m, 102.5m, day, 0, 0, day));
        // Settlement three days after the expected date is flagged, where two days was not.
        Assert.Equal([MismatchType.SettlementDelay], Detect(10, 10, 100m, 100m, day.AddDays(3), 0, 0, day));
        // An unsettled trade checked three days after the expected date is not flagged yet.
        Assert.Empty(Detect(10, 10, 100m, 100m, null, 0, 0, day.AddDays(3)));
        // The same unsettled trade checked four days after the expected date is flagged as
        // unconfirmed.
        Assert.Equal([MismatchType.SettlementUnconfirmed], Detect(10, 10, 100m, 100m, null, 0, 0, day.AddDays(4)));
        // A cost basis 0.02 off is flagged, where 0.01 was not.
        Assert.Equal([MismatchType.CostBasisMismatch], Detect(10, 10, 100m, 100m, day, 1000m, 1000.02m, day));

        var calculator = new CostBasisCalculator();
        // The result matches (1,000 + 100 × 20) / (100 + 100) = 15.
        Assert.Equal(15m, calculator.CalculateWeightedAverageCost(100, 1000m, 100, 20m));
        // With all quantities zero the result is 0 rather than a division by zero.
        Assert.Equal(0m, calculator.CalculateWeightedAverageCost(0, 0m, 0, 20m));
    }
}
