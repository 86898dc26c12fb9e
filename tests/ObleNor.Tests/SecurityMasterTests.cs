/*
 * Tests for the security master. Rules from the stub file security_rules.csv are synced into the
 * security_master tables over HTTP and by the sync job, served back filtered by expiry, published
 * as outbox events, and consumed by a cache-invalidation consumer. Tests that sync first empty the
 * rule, state and result tables. The constructor removes the recurring sync so that no background
 * run changes rows between steps. A pure test pins how ResolveSyncConflict chooses between local
 * and remote rule versions.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Hangfire;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;
using ObleNor.Host.Features.SecurityMaster;
using ObleNor.Modules.ModelOperations.Domain;

namespace ObleNor.Tests;

[Collection(HostCollection.Name)]
public sealed class SecurityMasterTests
{
    private readonly HostFixture host;

    /// <summary>
    /// xUnit creates a new instance for each test, so this removal runs before every test in the
    /// class.
    /// </summary>
    public SecurityMasterTests(HostFixture host)
    {
        this.host = host;
        // The tests here sync by hand, so the recurring sync must not run in between.
        host.Services.GetRequiredService<IRecurringJobManager>().RemoveIfExists("security-master-sync");
    }

    /// <summary>
    /// One command clears all three tables so that each sync test starts from version 0 with no
    /// stored rules.
    /// </summary>
    private Task ResetAsync() => host.ExecAsync(
        "delete from security_master.rules; delete from security_master.sync_state; delete from security_master.sync_results");

    /// <summary>
    /// As this file uses the stub columns: 0 is the rule id, 1 the resource name, 2 the action, 3
    /// the version, and 5 the expiry, which is empty when there is none.
    /// </summary>
    private static readonly List<string[]> Rules = StubData.Rows("security_rules.csv");

    [Fact]
    public async Task First_sync_stores_all_rules_the_endpoint_serves_the_active_ones_and_a_second_sync_applies_nothing()
    {
        await ResetAsync();
        var admin = await host.ClientAsync("secadmin@oblenor.test", "SecurityAdmin");

        // Syncing from version 0 takes every stub row, and the resulting version is the highest
        // value in column 3.
        var first = await (await admin.PostAsJsonAsync("/api/security/master/sync", new { fromVersion = 0 })).Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal(Rules.Max(r => int.Parse(r[3])), first.GetProperty("Version").GetInt32());
        Assert.Equal(Rules.Count, first.GetProperty("RulesCount").GetInt32());

        Assert.Equal(HttpStatusCode.Unauthorized, (await host.Factory.CreateClient().GetAsync("/api/security/master/rules")).StatusCode);
        var served = await (await host.ClientAsync("quant@oblenor.test", "Quant")).GetFromJsonAsync<JsonElement>("/api/security/master/rules");
        // A rule counts as active when it has no expiry or its expiry is later than now in UTC.
        var active = Rules.Where(r => r[5].Length == 0 || DateTime.Parse(r[5]).ToUniversalTime() > DateTime.UtcNow).Select(r => Guid.Parse(r[0])).Order().ToList();
        Assert.Equal(active, served.GetProperty("Rules").EnumerateArray().Select(r => r.GetProperty("RuleId").GetGuid()).Order().ToList());
        // Since the served set equals the active set, the trades rule being absent means its stub
        // expiry has passed.
        Assert.DoesNotContain(served.GetProperty("Rules").EnumerateArray(), r => r.GetProperty("ResourceName").GetString() == "trades");

        // Syncing again from the version just reached applies no rules and leaves the stored count
        // unchanged.
        var second = await (await admin.PostAsJsonAsync("/api/security/master/sync", new { fromVersion = first.GetProperty("Version").GetInt32() })).Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal(0, second.GetProperty("RulesCount").GetInt32());
        Assert.Equal(Rules.Count, await host.ScalarAsync<long>("select count(*) from security_master.rules"));
    }

    [Fact]
    public async Task A_newer_remote_version_replaces_the_stored_rules_action_and_expiry()
    {
        await ResetAsync();
        var trades = Rules.Single(r => r[1] == "trades");
        // The trades rule is stored at version 1 with action write and no expiry. The sync from 1
        // must overwrite both fields with the stub values.
        await host.ExecAsync("""
            insert into security_master.rules (rule_id, resource_name, action, version, effective_at, expires_at, published_at, correlation_id, revision)
            values ($1, 'trades', 'write', 1, '2024-01-01T00:00:00Z', null, '2024-01-01T00:00:00Z', 'sm-publish-1', 1)
            """, Guid.Parse(trades[0]));
        var admin = await host.ClientAsync("secadmin@oblenor.test", "SecurityAdmin");
        await admin.PostAsJsonAsync("/api/security/master/sync", new { fromVersion = 1 });

        Assert.Equal(trades[2], await host.ScalarAsync<string>("select action from security_master.rules where rule_id = $1", Guid.Parse(trades[0])));
        // Both sides are compared as UTC instants.
        Assert.Equal(DateTime.Parse(trades[5]).ToUniversalTime(), await host.ScalarAsync<DateTime>("select expires_at from security_master.rules where rule_id = $1", Guid.Parse(trades[0])));
    }

    [Fact]
    public async Task Sync_job_writes_the_sync_event_and_one_event_per_rule()
    {
        await ResetAsync();
        using (var scope = host.Services.CreateScope())
            await scope.ServiceProvider.GetRequiredService<ISecurityMasterSyncJob>().ExecuteAsync(CancellationToken.None);

        // The newest SecurityMasterSynced row, ordered by id, supplies the correlation id that
        // links it to its rule events.
        var correlation = await host.ScalarAsync<string>("select correlation_id from shared.outbox where event_type = 'SecurityMasterSynced' order by id desc limit 1");
        // RulesCount is read out of the JSON payload as text, so it is compared with the count
        // turned into a string.
        Assert.Equal(Rules.Count.ToString(), await host.ScalarAsync<string>(
            "select payload::jsonb->>'RulesCount' from shared.outbox where event_type = 'SecurityMasterSynced' and correlation_id = $1", correlation!));
        Assert.Equal(Rules.Count, await host.ScalarAsync<long>(
            "select count(*) from shared.outbox where event_type = 'PermissionRuleUpdated' and correlation_id = $1", correlation!));
    }

    /// <summary>
    /// Records every resource name it is asked to invalidate and does nothing else.
    /// </summary>
    private sealed class CountingInvalidator : IPermissionCacheInvalidator
    {
        public List<string> Resources { get; } = [];
        public Task InvalidateByResourceAsync(string resourceName, CancellationToken ct)
        {
            Resources.Add(resourceName);
            return Task.CompletedTask;
        }
    }

    [Fact]
    public async Task Dispatcher_hands_a_rule_event_to_its_consumer_once_however_often_it_runs()
    {
        var resource = $"resource-{Guid.NewGuid():N}";
        // The unique resource name lets the check count only this event, even if other outbox rows
        // pass through the dispatcher too.
        var evt = new PermissionRuleUpdatedEvent { RuleId = Guid.NewGuid(), ResourceName = resource, Action = "read", NewVersion = 9, UpdatedAt = DateTime.UtcNow, CorrelationId = "c" };
        await host.ExecAsync("insert into shared.outbox (aggregate_id, event_type, payload, published_at, correlation_id) values ($1, 'PermissionRuleUpdated', $2, now(), 'c')",
            evt.RuleId, JsonSerializer.Serialize(evt));

        var invalidator = new CountingInvalidator();
        // The consumer gets an InboxStore on the host's database; the dispatcher runs twice over
        // the same outbox.
        var consumer = new SecurityMasterCacheInvalidationConsumer(invalidator, new InboxStore(host.Services.GetRequiredService<NpgsqlDataSource>()));
        var dispatcher = new SecurityMasterEventDispatcher([consumer], host.Services.GetRequiredService<NpgsqlDataSource>());
        await dispatcher.ExecuteAsync(CancellationToken.None);
        await dispatcher.ExecuteAsync(CancellationToken.None);

        // Across both runs, this resource must be invalidated exactly once.
        Assert.Equal([resource], invalidator.Resources.Where(r => r == resource).ToList());
    }

    [Fact]
    public async Task Rules_endpoint_refuses_when_the_last_sync_is_older_than_five_minutes()
    {
        // This upserts the single state row with a last sync six minutes ago, whether or not an
        // earlier test left a row behind.
        await host.ExecAsync("""
            insert into security_master.sync_state (id, version, last_sync_at) values (1, 4, now() - interval '6 minutes')
            on conflict (id) do update set last_sync_at = excluded.last_sync_at
            """);
        var answer = await (await host.ClientAsync("quant@oblenor.test", "Quant")).GetAsync("/api/security/master/rules");
        Assert.Equal(HttpStatusCode.BadRequest, answer.StatusCode);
        Assert.Contains("stale", await answer.Content.ReadAsStringAsync());
    }

    [Fact]
    public void Conflicts_resolve_to_the_newer_remote_rule()
    {
        var t = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        // Only the id, version and publish time vary between the rules.
        SecurityRule Rule(Guid id, int version, DateTime published) => new(id, "r", "read", version, t, null, published, "c");
        var (a, b, c, d) = (Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid());
        // Rule a has a newer remote version and a later publish time, so it is applied. Rule b has
        // a newer remote version with the same publish time, so it is applied. Rule c has a newer
        // remote version but a later local publish time, so it becomes the one conflict. Rule d
        // exists only remotely, so it is applied.
        var local = new List<SecurityRule> { Rule(a, 1, t), Rule(b, 1, t), Rule(c, 2, t.AddDays(2)) };
        var remote = new List<SecurityRule> { Rule(a, 2, t.AddDays(1)), Rule(b, 2, t), Rule(c, 3, t.AddDays(1)), Rule(d, 1, t) };

        var result = SecurityMasterPolicy.ResolveSyncConflict(new SyncState(1, 3, local, remote, "k", "c"));
        Assert.Equal(3, result.NewVersion);
        Assert.Equal([a, b, d], result.AppliedRules.Select(r => r.RuleId).ToList());
        Assert.Single(result.Conflicts);

        // When the first two state arguments are equal, nothing is applied.
        Assert.Empty(SecurityMasterPolicy.ResolveSyncConflict(new SyncState(3, 3, local, remote, "k", "c")).AppliedRules);
        // When the first argument is ahead, it is kept as the new version and nothing is applied.
        var ahead = SecurityMasterPolicy.ResolveSyncConflict(new SyncState(5, 3, local, remote, "k", "c"));
        Assert.Equal(5, ahead.NewVersion);
        Assert.Empty(ahead.AppliedRules);
    }
}
