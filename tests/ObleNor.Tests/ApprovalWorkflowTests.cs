/*
 * Tests the model approval workflow against the shared host, taking one proposal from creation to
 * activation and checking that roles, self-approval and the proposal's state can each block a
 * step. Creation, proposing and activation are called straight through their handlers, approval
 * goes through the HTTP endpoint with a signed-in client, and results are read back over HTTP or
 * with raw SQL. The proposal's status is spelled in three ways: PascalCase in the read endpoint,
 * upper case in the approve answer, and upper case in the database column.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using ObleNor.Modules.ModelOperations.Features.ApprovalWorkflow;

namespace ObleNor.Tests;

[Collection(HostCollection.Name)]
public sealed class ApprovalWorkflowTests(HostFixture host)
{
    private const string Maker = "maker@oblenor.test";

    /// <summary>
    /// Each call resolves from a new DI scope, so handlers used in one test get separate scoped
    /// services.
    /// </summary>
    private T Handler<T>() where T : notnull => host.Services.CreateScope().ServiceProvider.GetRequiredService<T>();

    /// <summary>
    /// Builds a proposal by the maker and moves it from Draft to Proposed, the only state the
    /// approve endpoint accepts.
    /// </summary>
    private async Task<Guid> ProposedAsync()
    {
        var id = await Handler<CreateApprovalProposalHandler>().Handle(Maker, "Maker", Guid.NewGuid(), new DateOnly(2026, 6, 1), "beats champion", Guid.NewGuid());
        await Handler<ProposeForReviewHandler>().Handle(id, Maker, Guid.NewGuid());
        return id;
    }

    /// <summary>
    /// Returns the raw response without checking it, so callers can assert that an approval was
    /// refused as well as that it succeeded.
    /// </summary>
    private static Task<HttpResponseMessage> ApproveAsync(HttpClient client, Guid id) =>
        client.PostAsJsonAsync($"/approvals/{id}/approve", new
        {
            approvalNotes = "evidence reviewed",
            evidence = new[] { new { evidenceType = "TEST_REPORT", evidenceUrl = "https://reports.oblenor.test/1", comment = "green" } },
        });

    [Fact]
    public async Task Proposal_goes_from_draft_through_proposed_and_approved_to_active()
    {
        var reader = await host.ClientAsync("reader@oblenor.test", "Quant");
        async Task<JsonElement> ReadAsync(Guid id) => await reader.GetFromJsonAsync<JsonElement>($"/approvals/{id}");

        // The proposal starts as a draft, which the read endpoint reports as "Draft".
        var id = await Handler<CreateApprovalProposalHandler>().Handle(Maker, "Maker", Guid.NewGuid(), new DateOnly(2026, 6, 1), "beats champion", Guid.NewGuid());
        Assert.Equal("Draft", (await ReadAsync(id)).GetProperty("status").GetString());

        await Handler<ProposeForReviewHandler>().Handle(id, Maker, Guid.NewGuid());
        var proposed = await ReadAsync(id);
        Assert.Equal("Proposed", proposed.GetProperty("status").GetString());
        // Proposing also stamps ProposedAt, which is checked on the stored row rather than through
        // the endpoint.
        Assert.NotNull((await Handler<ApprovalWorkflowSql>().GetProposalAsync(id))!.ProposedAt);

        var checker = await host.ClientAsync("checker@oblenor.test", "Checker");
        // The checker is a different user from the maker and holds the Checker role, which
        // together let the approval through.
        var answer = await ApproveAsync(checker, id);
        answer.EnsureSuccessStatusCode();
        var approval = await answer.Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal("APPROVED", approval.GetProperty("status").GetString());
        var approved = await ReadAsync(id);
        Assert.Equal("Approved", approved.GetProperty("status").GetString());
        Assert.Equal("checker@oblenor.test", approved.GetProperty("approvedBy").GetString());
        Assert.Equal("TEST_REPORT", approved.GetProperty("evidence")[0].GetProperty("evidenceType").GetString());

        await Handler<ActivateModelHandler>().Handle(id, "sre@oblenor.test", "SRE", Guid.NewGuid());
        var active = await ReadAsync(id);
        Assert.Equal("Active", active.GetProperty("status").GetString());
        Assert.Equal("sre@oblenor.test", active.GetProperty("activatedBy").GetString());
        // One event per transition is expected: creation, proposal, approval and activation make
        // four.
        Assert.Equal(4, await host.ScalarAsync<long>("select count(*) from model_operations.approval_events where approval_proposal_id = $1", id));

        // An id that was never created answers 404 instead of an empty body.
        Assert.Equal(System.Net.HttpStatusCode.NotFound, (await reader.GetAsync($"/approvals/{Guid.NewGuid()}")).StatusCode);
    }

    [Fact]
    public async Task Policy_refuses_wrong_roles_self_approval_and_wrong_states()
    {
        // The proposal is in Proposed state, so any refusal below comes from the role or the
        // actor, not from the state.
        var id = await ProposedAsync();
        // Another Maker may not approve, and neither may the proposal's own maker, even when
        // signed in with the Checker role.
        Assert.False((await ApproveAsync(await host.ClientAsync("maker2@oblenor.test", "Maker"), id)).IsSuccessStatusCode);
        Assert.False((await ApproveAsync(await host.ClientAsync(Maker, "Checker"), id)).IsSuccessStatusCode);
        // The same SRE role that activates an approved proposal is refused while the proposal is
        // only Proposed, and the refusal surfaces as UnauthorizedAccessException.
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => Handler<ActivateModelHandler>().Handle(id, "sre@oblenor.test", "SRE", Guid.NewGuid()));
        // None of the refused calls changed the stored status.
        Assert.Equal("PROPOSED", await host.ScalarAsync<string>("select status from model_operations.approval_proposals where id = $1", id));

        var draft = await Handler<CreateApprovalProposalHandler>().Handle(Maker, "Maker", Guid.NewGuid(), new DateOnly(2026, 6, 1), "draft", Guid.NewGuid());
        // A draft cannot be approved even by a valid checker, and a Quant cannot create proposals
        // at all.
        Assert.False((await ApproveAsync(await host.ClientAsync("checker@oblenor.test", "Checker"), draft)).IsSuccessStatusCode);
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => Handler<CreateApprovalProposalHandler>().Handle("quant@oblenor.test", "Quant", Guid.NewGuid(), new DateOnly(2026, 6, 1), "x", Guid.NewGuid()));

        await ApproveAsync(await host.ClientAsync("checker@oblenor.test", "Checker"), id);
        // After a real approval, the Operations role still may not activate, and the status stays
        // APPROVED.
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => Handler<ActivateModelHandler>().Handle(id, "ops@oblenor.test", "Operations", Guid.NewGuid()));
        Assert.Equal("APPROVED", await host.ScalarAsync<string>("select status from model_operations.approval_proposals where id = $1", id));
    }
}
