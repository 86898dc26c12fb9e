/*
 * Checks the trade and sell-decision endpoints, the trade status polling job and the three
 * evidence validators. InsertTradeAsync writes trade rows straight into model_operations.trades,
 * and TradesOfAsync counts them per sell decision. Tests can therefore seed and verify trades even
 * though every trading request is refused while broker trading is hard-disabled. The polling test
 * runs TradeStatusPollingJob once from a fresh DI scope and expects a submitted trade to stay
 * untouched. The sell-decision test depends on fixed sample evidence, and the last test calls the
 * validators directly at and around their thresholds.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using ObleNor.Host.Jobs;
using ObleNor.Modules.ModelOperations.SellDecision;

namespace ObleNor.Tests;

[Collection(HostCollection.Name)]
public sealed class TradesAndSellDecisionsTests(HostFixture host)
{
    /// <summary>
    /// Counts the trades of one decision. It is used to prove that refused requests wrote nothing.
    /// </summary>
    private Task<long> TradesOfAsync(Guid decisionId) =>
        host.ScalarAsync<long>("select count(*) from model_operations.trades where sell_decision_id = $1", decisionId);

    /// <summary>
    /// Writes a trade at revision 1, published one second ago. A null orderId is sent as
    /// DBNull.Value, the ADO.NET form of a database NULL.
    /// </summary>
    private async Task<Guid> InsertTradeAsync(Guid decisionId, string status, string? orderId)
    {
        var id = Guid.NewGuid();
        await host.ExecAsync("""
            insert into model_operations.trades (id, sell_decision_id, kis_order_id, status, quantity, published_at, correlation_id, revision)
            values ($1, $2, $3, $4, 10, now() - interval '1 second', $5, 1)
            """, id, decisionId, (object?)orderId ?? DBNull.Value, status, Guid.NewGuid());
        return id;
    }

    [Fact]
    public async Task Trade_and_execute_are_refused_by_the_hard_off_and_write_no_trade()
    {
        var client = await host.ClientAsync("maker@oblenor.test", "Maker");
        var decisionId = Guid.NewGuid();
        // A client straight from the factory carries no credentials, so the request is refused
        // with 401.
        var anonymous = await host.Factory.CreateClient().PostAsJsonAsync("/trades", new { sellDecisionId = decisionId, quantity = 10, limitPrice = 71000m });
        Assert.Equal(System.Net.HttpStatusCode.Unauthorized, anonymous.StatusCode);

        // An authenticated maker still fails, and the body carries the hard-disabled message.
        var trade = await client.PostAsJsonAsync("/trades", new { sellDecisionId = decisionId, quantity = 10, limitPrice = 71000m });
        Assert.False(trade.IsSuccessStatusCode);
        Assert.Contains("KIS trading is hard-disabled", await trade.Content.ReadAsStringAsync());

        var execute = await client.PostAsJsonAsync($"/sell-decisions/{decisionId}/execute",
            new { approvalId = Guid.NewGuid(), executionPrice = 71000m, quantity = 10, justification = "approved" });
        Assert.False(execute.IsSuccessStatusCode);
        Assert.Contains("KIS trading is hard-disabled", await execute.Content.ReadAsStringAsync());

        // Neither refused call may leave a trade row for the decision.
        Assert.Equal(0, await TradesOfAsync(decisionId));
    }

    [Fact]
    public async Task Trades_are_listed_by_status_and_by_sell_decision()
    {
        var decisionId = Guid.NewGuid();
        var pending = await InsertTradeAsync(decisionId, "Pending", null);
        var confirmed = await InsertTradeAsync(decisionId, "Confirmed", "ORD-1");
        Assert.Equal(System.Net.HttpStatusCode.Unauthorized, (await host.Factory.CreateClient().GetAsync($"/trades?sellDecisionId={decisionId}")).StatusCode);
        var client = await host.ClientAsync("checker@oblenor.test", "Checker");

        var byDecision = await client.GetFromJsonAsync<JsonElement>($"/trades?sellDecisionId={decisionId}");
        // The total counts both seeded trades, whatever their status.
        Assert.Equal(2, byDecision.GetProperty("total").GetInt32());

        // This status filter is not limited to this decision, so Confirmed trades from other tests
        // may appear too. The check only asks that the confirmed trade is present and the pending
        // one is absent.
        var byStatus = await client.GetFromJsonAsync<JsonElement>("/trades?status=Confirmed");
        var ids = byStatus.GetProperty("items").EnumerateArray().Select(t => t.GetProperty("id").GetGuid()).ToList();
        Assert.Contains(confirmed, ids);
        Assert.DoesNotContain(pending, ids);
    }

    [Fact]
    public async Task Polling_job_completes_with_every_KIS_call_refused()
    {
        var decisionId = Guid.NewGuid();
        var tradeId = await InsertTradeAsync(decisionId, "Submitted", "ORD-2");

        using var scope = host.Services.CreateScope();
        // ActivatorUtilities builds the job with its constructor dependencies taken from the
        // scope's provider, and one ExecuteAsync runs a single polling pass.
        await ActivatorUtilities.CreateInstance<TradeStatusPollingJob>(scope.ServiceProvider).ExecuteAsync();

        // The broker calls are refused, so the trade stays Submitted and gets no status history
        // row.
        Assert.Equal("Submitted", await host.ScalarAsync<string>("select status from model_operations.trades where id = $1", tradeId));
        Assert.Equal(0, await host.ScalarAsync<long>("select count(*) from model_operations.trade_status_history where trade_id = $1", tradeId));
    }

    [Fact]
    public async Task Sell_decision_status_follows_the_thresholds_and_is_listed_back()
    {
        var client = await host.ClientAsync("maker@oblenor.test", "Maker");
        var modelId = Guid.NewGuid();
        // Each call creates a decision for the same model over 2025. The calls differ only in
        // their PBO and DSR thresholds.
        async Task<JsonElement> CreateAsync(decimal pbo, decimal dsr)
        {
            var answer = await client.PostAsJsonAsync("/sell-decisions", new
            {
                modelId, windowStart = "2025-01-02", windowEnd = "2025-12-30", thresholdPbo = pbo, thresholdDsr = dsr, justification = "drawdown",
            });
            Assert.Equal(System.Net.HttpStatusCode.Accepted, answer.StatusCode);
            return await answer.Content.ReadFromJsonAsync<JsonElement>();
        }

        // The sample evidence has a PBO of 0.72 and a DSR of 0.018.
        Assert.Equal("OosApproved", (await CreateAsync(0.75m, 0.015m)).GetProperty("status").GetString());
        // A PBO threshold of 0.65 is below the sample's 0.72, so the decision is not OOS-approved
        // and waits for approval.
        Assert.Equal("ReadyForApproval", (await CreateAsync(0.65m, 0.015m)).GetProperty("status").GetString());
        // A DSR threshold of 0.5 is above the sample's 0.018, so this decision also waits for
        // approval.
        Assert.Equal("ReadyForApproval", (await CreateAsync(0.9m, 0.5m)).GetProperty("status").GetString());
        // This request has no window and a PBO threshold of 1.5, and must not succeed.
        var refused = await client.PostAsJsonAsync("/sell-decisions", new { modelId, thresholdPbo = 1.5m, thresholdDsr = 0.1m, justification = "x" });
        Assert.False(refused.IsSuccessStatusCode);

        var quant = await host.ClientAsync("quant@oblenor.test", "Quant");
        var listed = await quant.GetFromJsonAsync<JsonElement>($"/sell-decisions?modelId={modelId}");
        // All three accepted decisions are listed, and the refused request added none.
        Assert.Equal(3, listed.GetProperty("total").GetInt32());
        // Only the first decision is OosApproved, so both of these evidence rows belong to that
        // one decision.
        Assert.Equal(2, await host.ScalarAsync<long>(
            "select count(*) from model_operations.sell_decision_evidence e join model_operations.sell_decisions d on d.id = e.decision_id where d.model_id = $1 and d.status = 'OosApproved'", modelId));
    }

    [Fact]
    public void Validators_pass_at_the_threshold_and_fail_beyond_or_without_evidence()
    {
        // PBO passes at equality, 0.65 against 0.65, fails at 0.66, and fails when the score is
        // null.
        Assert.True(new PboValidator().ValidatePboScore(0.65m, 0.65m).isValid);
        Assert.False(new PboValidator().ValidatePboScore(0.66m, 0.65m).isValid);
        Assert.False(new PboValidator().ValidatePboScore(null, 0.65m).isValid);
        // DSR passes at 0.02 and fails at 0.01 against a threshold of 0.015.
        Assert.True(new DsrValidator().ValidateDsrMetric(0.02m, 0.015m).isValid);
        Assert.False(new DsrValidator().ValidateDsrMetric(0.01m, 0.015m).isValid);
        // OOS performance arrives as text: 0.08 passes against 0, while a negative value, an
        // unparsable string or a null second argument each fail.
        Assert.True(new OosValidator().ValidateOosPerformance("0.08", 0m).isValid);
        Assert.False(new OosValidator().ValidateOosPerformance("-0.01", 0m).isValid);
        Assert.False(new OosValidator().ValidateOosPerformance("not-a-number", 0m).isValid);
        Assert.False(new OosValidator().ValidateOosPerformance("0.08", null).isValid);
    }
}
