/*
 * HTTP tests for the model-operations read endpoints, each checked against in-code data rather
 * than fixed copies. The plan must mirror the operation registry, and the feedback loop must
 * mirror the plan's stage list. The observability quarantine count must leave out resolved rows.
 * Each client comes from the shared host fixture, signed in with the role that call needs.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using ObleNor.Modules.ModelOperations.Domain;
using ObleNor.Modules.ModelOperations.FeedbackLoop;

namespace ObleNor.Tests;

[Collection(HostCollection.Name)]
public sealed class ModelOperationsPlanTests(HostFixture host)
{
    [Fact]
    public async Task Plan_lists_every_registry_operation_with_contract_strings_and_refuses_anonymous()
    {
        var anonymous = host.Factory.CreateClient();
        Assert.Equal(HttpStatusCode.Unauthorized, (await anonymous.GetAsync("/internal/v1/model-operations/plan")).StatusCode);

        // Without a signed-in user the plan answers 401; a LeadQuant user gets the list.
        var client = await host.ClientAsync("lead@oblenor.test", ModelOperationsRoles.LeadQuant);
        var plan = await client.GetFromJsonAsync<JsonElement>("/internal/v1/model-operations/plan");
        var operations = plan.GetProperty("operations").EnumerateArray().ToList();
        // The literal 28 pins the registry size, and the next line ties the endpoint to the
        // registry, so adding an operation means updating both.
        Assert.Equal(28, operations.Count);
        Assert.Equal(ModelOperationRegistry.All.Count, operations.Count);
        var first = ModelOperationRegistry.All[0];
        // The cadence travels as the string ToContractValue produces for the first registry entry.
        Assert.Equal(ModelOperationContractValues.ToContractValue(first.Cadence), operations[0].GetProperty("cadence").GetString());
    }

    [Fact]
    public async Task Feedback_loop_answers_the_stages_of_the_plan()
    {
        var client = await host.ClientAsync("quant@oblenor.test", "Quant");
        var loop = await client.GetFromJsonAsync<JsonElement>("/model-operations/feedback-loop");
        var codes = loop.GetProperty("stages").EnumerateArray().Select(s => s.GetProperty("stageCode").GetString()).ToList();
        // The list comparison checks the order of the stage codes as well as the codes themselves.
        Assert.Equal(ModelFeedbackPlan.Stages.Select(s => s.StageCode).ToList(), codes);
    }

    [Fact]
    public async Task Observability_counts_only_unresolved_quarantine_rows()
    {
        // This inserts one unresolved row and one resolved row, both dated now. Rows from other
        // tests also fall in the window, so the expected numbers are read from the database rather
        // than hard-coded.
        await host.ExecAsync("""
            insert into observability.data_quality_quarantine (reason, resolution_status, quarantined_at)
            values ('stale price', null, now()), ('stale price', 'RESOLVED', now())
            """);
        var unresolved = await host.ScalarAsync<int>(
            "select count(*) from observability.data_quality_quarantine where resolution_status is null and quarantined_at >= now() - interval '7 days'");
        var total = await host.ScalarAsync<int>(
            "select count(*) from observability.data_quality_quarantine where quarantined_at >= now() - interval '7 days'");

        var client = await host.ClientAsync("ops@oblenor.test", "Operations");
        var metrics = await client.GetFromJsonAsync<JsonElement>("/internal/v1/model-operations/observability");
        var count = metrics.GetProperty("dataQuality").GetProperty("quarantineCount").GetInt32();
        Assert.Equal(unresolved, count);
        // The resolved row above makes the total at least one higher than the unresolved count, so
        // the two can never be equal.
        Assert.NotEqual(total, count);
    }
}
