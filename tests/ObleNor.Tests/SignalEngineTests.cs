/*
 * Covers the sell-policy chain at three levels. Facts builds a SellDecisionInput with every
 * trigger off and cooldown true, plus a 0.10 security weight, a 0.08 lot weight and a 0.04 floor,
 * so each test changes only the fact it probes. The first test posts facts to the research
 * evaluate endpoint. The second seeds a sell_decision_context row and calls the decision endpoint
 * twice with one idempotency key, expecting the stored decision to be replayed. The third
 * evaluates a SellPolicyChain in process to check priority order, each policy's ratio, and the
 * blocked and hold cases.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using ObleNor.Modules.SignalEngine.Domain;
using ObleNor.Modules.SignalEngine.Domain.Policies;

namespace ObleNor.Tests;

[Collection(HostCollection.Name)]
public sealed class SignalEngineTests(HostFixture host)
{
    /// <summary>
    /// A fixed evaluation time, so seeded rows and request facts share one clock. Facts sets the
    /// second timestamp one hour earlier.
    /// </summary>
    private static readonly DateTimeOffset AsOf = new(2026, 3, 10, 6, 0, 0, TimeSpan.Zero);

    private static SellDecisionInput Facts(
        bool impairment = false, bool capitalFloor = false, decimal survival = 0m, decimal gapAtr = 0m, int breaches = 0,
        bool cooldown = true, decimal concentration = 0m, decimal edge = 0m, decimal opportunity = 0m,
        decimal security = 0.10m, decimal lot = 0.08m, decimal floor = 0.04m) =>
        new(Guid.NewGuid(), Guid.NewGuid(), "ev-1", "ds-1", "m-1", "c-1", "sha", AsOf, AsOf.AddHours(-1),
            security, lot, floor, impairment, capitalFloor, survival, gapAtr, breaches, cooldown, concentration, edge, opportunity);

    [Fact]
    public async Task Research_evaluation_answers_the_deciding_policy_and_refuses_broken_facts()
    {
        var client = await host.ClientAsync("quant@oblenor.test", "Quant");
        Task<HttpResponseMessage> EvaluateAsync(SellDecisionInput facts) => client.PostAsJsonAsync("/internal/v1/research/sell-policy/evaluate", facts);

        // Hard impairment decides through ALG-SELL-001 and sells the whole lot, so the security
        // weight falls from 0.10 by the lot's 0.08 to 0.02.
        var impaired = await (await EvaluateAsync(Facts(impairment: true))).Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal("FullSell", impaired.GetProperty("action").GetString());
        Assert.Equal("ALG-SELL-001", impaired.GetProperty("policyId").GetString());
        Assert.Equal(1m, impaired.GetProperty("sellRatioOfLot").GetDecimal());
        Assert.Equal(0.02m, impaired.GetProperty("targetSecurityPortfolioWeightAfter").GetDecimal());

        // With no trigger set the answer is Hold, and the trace still lists all six policies.
        var holding = await (await EvaluateAsync(Facts())).Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal("Hold", holding.GetProperty("action").GetString());
        Assert.Equal(6, holding.GetProperty("policyTrace").GetArrayLength());

        // A lot weight of 0.2, larger than the 0.10 security weight, is answered with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await EvaluateAsync(Facts(lot: 0.2m))).StatusCode);
    }

    [Fact]
    public async Task Generated_decision_is_stored_once_and_replayed_on_the_same_key()
    {
        var lot = Guid.NewGuid();
        // The inserted values follow the same order as the fields Facts fills. Here gapAtr is 2.0,
        // breaches are 0 and cooldown is true, stored with status APPROVED.
        await host.ExecAsync("""
            insert into signal_engine.sell_decision_context values
            ($1, $2, $3, 'ev-7', 'ds-7', 'm-7', 'c-7', 'sha7', $4, $4 - interval '1 hour',
             0.10, 0.08, 0.04, false, false, 0, 2.0, 0, true, 0, 0, 0, 'APPROVED', 'hash7')
            """, Guid.NewGuid(), lot, Guid.NewGuid(), AsOf.UtcDateTime);
        var client = await host.ClientAsync("system@oblenor.test", "System");
        // The key is derived from the lot, so the second call with the same key must return the
        // stored decision instead of writing another.
        var key = $"sell-{lot:N}";
        Task<HttpResponseMessage> GenerateAsync(Guid positionLot, string idempotencyKey) =>
            client.PostAsJsonAsync("/internal/v1/sell-decisions", new { positionLotId = positionLot, asOf = AsOf.AddDays(1), idempotencyKey, correlationId = "corr-7" });

        var first = await (await GenerateAsync(lot, key)).Content.ReadFromJsonAsync<JsonElement>();
        Assert.False(first.GetProperty("replayed").GetBoolean());
        // A ratio of 0.40 stays under the floor cap: (0.10 − 0.04) / 0.08 = 0.75, so the cap does
        // not bind here.
        Assert.Equal("ALG-SELL-002", first.GetProperty("policyId").GetString());
        Assert.Equal(0.40m, first.GetProperty("sellRatioOfLot").GetDecimal());

        var again = await (await GenerateAsync(lot, key)).Content.ReadFromJsonAsync<JsonElement>();
        Assert.True(again.GetProperty("replayed").GetBoolean());
        Assert.Equal(first.GetProperty("decisionId").GetGuid(), again.GetProperty("decisionId").GetGuid());
        Assert.Equal(first.GetProperty("action").GetString(), again.GetProperty("action").GetString());
        // One decision row and one SignalDecisionCreated outbox message for the lot show that the
        // replay wrote nothing new.
        Assert.Equal(1, await host.ScalarAsync<long>("select count(*) from signal_engine.signal_decision where position_lot_id = $1", lot));
        Assert.Equal(1, await host.ScalarAsync<long>(
            "select count(*) from building_blocks.outbox_message where event_type = 'SignalDecisionCreated' and payload_json->>'positionLotId' = $1", lot.ToString()));

        // An unknown lot answers 404, while an empty Guid is refused as a bad request.
        Assert.Equal(HttpStatusCode.NotFound, (await GenerateAsync(Guid.NewGuid(), $"sell-{Guid.NewGuid():N}")).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await GenerateAsync(Guid.Empty, $"sell-{Guid.NewGuid():N}")).StatusCode);
    }

    [Fact]
    public void Chain_runs_policies_by_priority_and_each_applies_its_own_ratio()
    {
        // The policies are passed out of priority order, so the trace order shows that the chain
        // sorts them itself, highest priority first.
        var chain = new SellPolicyChain([new OpportunityCostPolicy(), new TwoCloseFloorBreachPolicy(), new HardImpairmentPolicy(),
            new ConcentrationLiquidityPolicy(), new GapFloorBreachPolicy(), new PortfolioSurvivalPolicy()]);
        var order = chain.Evaluate(Facts()).PolicyTrace.Select(t => t.Priority).ToList();
        Assert.Equal([1000, 900, 800, 700, 600, 500], order);

        SellDecision Decide(SellDecisionInput facts) => chain.Evaluate(facts);
        // Capital floor and survival facts make ALG-SELL-PORT-001 sell the full lot, even though
        // gapAtr 2 would also trigger the gap policy.
        Assert.Equal(("ALG-SELL-PORT-001", 1m, SellAction.FullSell), Pick(Decide(Facts(capitalFloor: true, survival: 1.3m, gapAtr: 2m))));
        // The strategic core keeps 0.04 of a 0.10 security: at most 0.06 / 0.08 of the lot.
        Assert.Equal(("ALG-SELL-002", 0.40m, SellAction.PartialSell), Pick(Decide(Facts(gapAtr: 1.5m))));
        // Raising the floor to 0.08 makes the cap bind: (0.10 − 0.08) / 0.08 = 0.25 replaces the
        // policy's 0.40.
        Assert.Equal(("ALG-SELL-002", 0.25m, SellAction.PartialSell), Pick(Decide(Facts(gapAtr: 1.5m, floor: 0.08m))));
        Assert.Equal(("ALG-SELL-003", 0.20m, SellAction.PartialSell), Pick(Decide(Facts(breaches: 2))));
        Assert.Equal(("ALG-SELL-004", 0.30m, SellAction.PartialSell), Pick(Decide(Facts(concentration: 0.30m))));
        // With the same small edge, the opportunity fact alone moves ALG-SELL-005 from 0.25 at 0.9
        // down to 0.10 at 0.01.
        Assert.Equal(("ALG-SELL-005", 0.25m, SellAction.PartialSell), Pick(Decide(Facts(edge: 0.01m, opportunity: 0.9m))));
        Assert.Equal(("ALG-SELL-005", 0.10m, SellAction.PartialSell), Pick(Decide(Facts(edge: 0.01m, opportunity: 0.01m))));

        // With cooldown false, the trace marks ALG-SELL-002 as Blocked, and the 3 breaches do not
        // produce a sale either, so the decision is Hold.
        var cooling = Decide(Facts(gapAtr: 2m, breaches: 3, cooldown: false));
        Assert.Equal(SellAction.Hold, cooling.Action);
        Assert.Equal(PolicyDisposition.Blocked, cooling.PolicyTrace.Single(t => t.PolicyId == "ALG-SELL-002").Disposition);
        // A floor equal to the security weight leaves nothing to sell: (0.10 − 0.10) / 0.08 = 0,
        // so even a gap breach holds.
        Assert.Equal(SellAction.Hold, Decide(Facts(gapAtr: 2m, floor: 0.10m)).Action);
    }

    /// <summary>
    /// Reduces a decision to policy, ratio and action, so one tuple comparison checks all three.
    /// </summary>
    private static (string, decimal, SellAction) Pick(SellDecision d) => (d.PolicyId, d.SellRatioOfLot, d.Action);
}
