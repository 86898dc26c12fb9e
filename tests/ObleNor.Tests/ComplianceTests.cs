/*
 * Tests the compliance module on the shared host: audit events written through the logging
 * handler, the role-gated audit query, the GDPR redaction request and the outbox relay that feeds
 * the operation audit trail. Each test makes its own events with fresh ids or a unique actor, so
 * filters and counts stay exact on a database that other tests also fill. State is checked with
 * raw SQL through the fixture. The GDPR purge runs after the request is accepted, so that test
 * polls the database until the purge has happened.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using ObleNor.Host.Jobs;
using ObleNor.Modules.ModelOperations.Compliance;

namespace ObleNor.Tests;

[Collection(HostCollection.Name)]
public sealed class ComplianceTests(HostFixture host)
{
    /// <summary>
    /// Logs one MODEL event whose details carry the actor's email, which the GDPR purge redacts,
    /// next to a note, which it keeps. It returns the command's Id as read after the handler has
    /// run.
    /// </summary>
    private async Task<Guid> LogAsync(string actor, string eventType, DateTime at, Guid? customerId = null)
    {
        var command = new LogAuditEventCommand
        {
            EventType = eventType, EntityType = "MODEL", EntityId = Guid.NewGuid(), ActorEmail = actor, ActorRole = "Maker",
            EventAt = at, Details = new() { ["actor_email"] = actor, ["note"] = "kept" }, EvidenceLinks = ["https://evidence.oblenor.test/1"],
            IpAddress = "127.0.0.1", CorrelationId = Guid.NewGuid(), CustomerId = customerId,
        };
        using var scope = host.Services.CreateScope();
        await scope.ServiceProvider.GetRequiredService<LogAuditEventCommandHandler>().Handle(command, CancellationToken.None);
        return command.Id;
    }

    [Fact]
    public async Task Logged_event_is_found_by_each_filter_that_narrows_to_it()
    {
        // A unique actor per run makes actor filters match only this test's event.
        var actor = $"auditor-{Guid.NewGuid():N}@oblenor.test";
        var at = new DateTime(2026, 2, 3, 10, 0, 0, DateTimeKind.Utc);
        var id = await LogAsync(actor, AuditEventTypes.ModelActivated, at);
        // Logging an event also opens a retention row in PENDING state for it.
        Assert.Equal(1, await host.ScalarAsync<long>("select count(*) from compliance.gdpr_retention where event_id = $1 and purge_status = 'PENDING'", id));

        var entityId = await host.ScalarAsync<Guid>("select entity_id from compliance.audit_events where id = $1", id);
        // A client without a token is refused before any filter is applied.
        Assert.Equal(System.Net.HttpStatusCode.Unauthorized, (await host.Factory.CreateClient().GetAsync($"/audit/events?EntityId={entityId}")).StatusCode);
        var client = await host.ClientAsync("compliance@oblenor.test", "Compliance");
        async Task<List<Guid>> QueryAsync(string filter)
        {
            var answer = await client.GetFromJsonAsync<JsonElement>($"/audit/events?{filter}");
            return answer.GetProperty("items").EnumerateArray().Select(e => e.GetProperty("id").GetGuid()).ToList();
        }

        // Each single filter that matches the event must return exactly this one event.
        Assert.Equal([id], await QueryAsync($"EntityId={entityId}"));
        Assert.Equal([id], await QueryAsync($"ActorEmail={actor}"));
        // The window from 09:00 to 11:00 UTC contains the 10:00 event time, so adding it keeps the
        // match.
        Assert.Equal([id], await QueryAsync($"ActorEmail={actor}&EventType={AuditEventTypes.ModelActivated}&DateFrom=2026-02-03T09:00:00Z&DateTo=2026-02-03T11:00:00Z"));
        // A wrong event type, or a DateFrom after the event time, must empty the result even
        // though the actor still matches.
        Assert.Empty(await QueryAsync($"ActorEmail={actor}&EventType={AuditEventTypes.SellExecuted}"));
        Assert.Empty(await QueryAsync($"ActorEmail={actor}&DateFrom=2026-02-04T00:00:00Z"));
    }

    /// <summary>
    /// Logs an event for the customer and then moves its retention end a day into the past, so the
    /// purge treats it as due.
    /// </summary>
    private async Task<Guid> EndedRetentionAsync(Guid customer)
    {
        var id = await LogAsync($"{customer}@oblenor.test", AuditEventTypes.SellExecuted, DateTime.UtcNow, customer);
        await host.ExecAsync("update compliance.gdpr_retention set retention_ends_at = now() - interval '1 day' where event_id = $1", id);
        return id;
    }

    [Fact]
    public async Task Gdpr_request_redacts_only_that_customers_ended_retention()
    {
        // Two customers with due events show that the purge is limited to the customer in the
        // request.
        var customer = Guid.NewGuid();
        var other = Guid.NewGuid();
        var mine = await EndedRetentionAsync(customer);
        var theirs = await EndedRetentionAsync(other);

        var anonymous = await host.Factory.CreateClient().PostAsJsonAsync("/compliance/gdpr-request", new { customerId = customer });
        Assert.Equal(System.Net.HttpStatusCode.Unauthorized, anonymous.StatusCode);
        var compliance = await host.ClientAsync("compliance@oblenor.test", "Compliance");
        var answer = await compliance.PostAsJsonAsync("/compliance/gdpr-request", new { customerId = customer });
        // The request is only accepted (202) and answers with a tracking id. The purge itself runs
        // later.
        Assert.Equal(System.Net.HttpStatusCode.Accepted, answer.StatusCode);
        Assert.NotEqual(Guid.Empty, (await answer.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("gdprTrackingId").GetGuid());

        // Polls up to 60 times at 500 ms, about 30 seconds, while the row is still PENDING. The
        // assertions below then show whether it finished.
        for (var i = 0; i < 60 && await host.ScalarAsync<string>("select purge_status from compliance.gdpr_retention where event_id = $1", mine) == "PENDING"; i++)
            await Task.Delay(500);

        Assert.Equal("PURGED", await host.ScalarAsync<string>("select purge_status from compliance.gdpr_retention where event_id = $1", mine));
        // Only the personal field is redacted. The rest of the details survive.
        Assert.Equal("<redacted>", await host.ScalarAsync<string>("select details->>'actor_email' from compliance.audit_events where id = $1", mine));
        Assert.Equal("kept", await host.ScalarAsync<string>("select details->>'note' from compliance.audit_events where id = $1", mine));
        // The other customer's due event keeps both its PENDING status and its email.
        Assert.Equal("PENDING", await host.ScalarAsync<string>("select purge_status from compliance.gdpr_retention where event_id = $1", theirs));
        Assert.Equal($"{other}@oblenor.test", await host.ScalarAsync<string>("select details->>'actor_email' from compliance.audit_events where id = $1", theirs));
    }

    /// <summary>
    /// Puts a message straight into the outbox with schema version 1 and a placeholder hash, as if
    /// a module had published it, and returns its message id.
    /// </summary>
    private async Task<Guid> OutboxAsync(string eventType, string payload)
    {
        var id = Guid.NewGuid();
        await host.ExecAsync("""
            insert into building_blocks.outbox_message (message_id, event_type, schema_version, payload_json, correlation_id, occurred_at, payload_hash)
            values ($1, $2, 1, $3::jsonb, $4, now(), 'hash')
            """, id, eventType, payload, Guid.NewGuid().ToString());
        return id;
    }

    /// <summary>
    /// Runs a single pass of the relay job built from a fresh scope, instead of waiting for a
    /// schedule.
    /// </summary>
    private async Task RelayAsync()
    {
        using var scope = host.Services.CreateScope();
        await ActivatorUtilities.CreateInstance<OutboxRelayJob>(scope.ServiceProvider).ExecuteAsync();
    }

    private Task<long> TrailRowsAsync(Guid entityId) =>
        host.ScalarAsync<long>("select count(*) from compliance.operation_audit_trail where entity_id = $1", entityId);

    [Fact]
    public async Task Relay_feeds_listed_events_with_an_id_to_the_audit_trail_once()
    {
        var approved = Guid.NewGuid();
        // APPROVAL_APPROVED with an "id" field is expected in the trail under entity type
        // approval_proposal.
        var message = await OutboxAsync("APPROVAL_APPROVED", $$"""{"id":"{{approved}}"}""");
        var unlisted = Guid.NewGuid();
        // A type the relay does not list must not reach the trail, even though it has an id.
        await OutboxAsync("SOMETHING_ELSE", $$"""{"id":"{{unlisted}}"}""");
        var byProposal = Guid.NewGuid();
        // For APPROVAL_PROPOSED, the entity id is taken from the "proposalId" field.
        await OutboxAsync("APPROVAL_PROPOSED", $$"""{"proposalId":"{{byProposal}}"}""");
        // A listed type with no id field has no entity to key a trail row on, so the relay must
        // still get past it.
        await OutboxAsync("MODEL_ACTIVATED", """{"name":"no id"}""");

        await RelayAsync();
        Assert.Equal(1, await TrailRowsAsync(approved));
        Assert.Equal("approval_proposal", await host.ScalarAsync<string>("select entity_type from compliance.operation_audit_trail where entity_id = $1", approved));
        Assert.Equal(1, await TrailRowsAsync(byProposal));
        Assert.Equal(0, await TrailRowsAsync(unlisted));
        // The relay marks the message it handled as published.
        Assert.True(await host.ScalarAsync<bool>("select published_at is not null from building_blocks.outbox_message where message_id = $1", message));

        // A redelivery, as after a lost publish mark, adds no second row.
        await host.ExecAsync("update building_blocks.outbox_message set published_at = null where message_id = $1", message);
        // Clearing published_at makes the relay pick the message up again, and the trail row count
        // must stay one.
        await RelayAsync();
        Assert.Equal(1, await TrailRowsAsync(approved));
    }
}
