/*
 * Integration tests for scheduled model operations, run against the shared host and its database.
 * Seeded registry, dataset and schedule rows drive the dispatcher job, which hands the due
 * schedule to Hangfire. The queued job then writes one request, one status event and one outbox
 * message. Each test uses a fresh random scope key, so rows left by other tests in the collection
 * never match its count queries. A failing job client checks how a schedule is released and
 * postponed when enqueueing throws, and a pure test pins the next-due arithmetic of each catch-up
 * policy.
 */
using Hangfire;
using Hangfire.Common;
using Hangfire.States;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using ObleNor.BuildingBlocks.Time;
using ObleNor.Modules.ModelOperations.Application;
using ObleNor.Modules.ModelOperations.Domain;
using ObleNor.Modules.ModelOperations.Scheduling;

namespace ObleNor.Tests;

/// <summary>
/// The xUnit collection shares one HostFixture, and tests in the same collection do not run in
/// parallel with each other.
/// </summary>
[Collection(HostCollection.Name)]
public sealed class ModelOperationsDispatchTests(HostFixture host)
{
    /// <summary>
    /// Inserts the approved context for a new scope: an APPROVED model version effective two days
    /// ago and an APPROVED dataset frozen a day ago. The second test shows that a scope lacking
    /// this context yields no request.
    /// </summary>
    private async Task<string> SeedApprovedScopeAsync()
    {
        // The N format gives 32 hex digits without hyphens, so each call gets a scope no other
        // test uses.
        var scope = $"scope-{Guid.NewGuid():N}";
        await host.ExecAsync("""
            insert into governance.model_version_registry
            (scope_key, model_version, config_version, code_sha, contract_version, lifecycle_state, effective_at)
            values ($1, 'm-1.0', 'c-1', 'abc123', 'v1', 'APPROVED', now() - interval '2 days')
            """, scope);
        await host.ExecAsync("""
            insert into evaluation.dataset_manifest (dataset_id, scope_key, content_hash, status, frozen_at)
            values ($1, $2, 'hash-1', 'APPROVED', now() - interval '1 day')
            """, $"ds-{scope}", scope);
        return scope;
    }

    /// <summary>
    /// The schedule is due one minute ago, so the dispatcher treats it as due on its first run. It
    /// is a DAILY, LATEST_ONLY schedule on queue q-evaluation.
    /// </summary>
    private async Task<Guid> SeedDueScheduleAsync(string scope)
    {
        var id = Guid.NewGuid();
        await host.ExecAsync("""
            insert into evaluation.model_operation_schedule
            (schedule_id, operation_code, scope_key, cadence, automation_mode, queue_name, catch_up_policy, max_catch_up, next_due_at)
            values ($1, 'J10', $2, 'DAILY', 'EVALUATION_ONLY', 'q-evaluation', 'LATEST_ONLY', 3, now() - interval '1 minute')
            """, id, scope);
        return id;
    }

    /// <summary>
    /// The table name is spliced into the SQL text, so callers pass literal table names; the scope
    /// goes in as bound parameter $1.
    /// </summary>
    private Task<long> CountAsync(string table, string scope) =>
        host.ScalarAsync<long>($"select count(*) from {table} where scope_key = $1", scope);

    [Fact]
    public async Task Due_schedule_is_dispatched_into_one_request_status_event_and_outbox_message()
    {
        var scope = await SeedApprovedScopeAsync();
        var scheduleId = await SeedDueScheduleAsync(scope);

        // ActivatorUtilities builds the dispatcher with its constructor dependencies from this
        // scope's provider, and the scope is disposed once ExecuteAsync finishes.
        using (var serviceScope = host.Services.CreateScope())
            await ActivatorUtilities.CreateInstance<ModelOperationsDispatcherJob>(serviceScope.ServiceProvider).ExecuteAsync();

        // The host's Hangfire server runs the created job on the row's queue.
        for (var i = 0; i < 60 && await CountAsync("evaluation.model_operation_request", scope) == 0; i++)
            await Task.Delay(500);

        // The wait above is at most 60 polls of 500 ms, about 30 seconds. If it times out, the
        // count is still zero and this assertion fails.
        Assert.Equal(1, await CountAsync("evaluation.model_operation_request", scope));
        // The request id is the key for both checks below: status events point to it, and the
        // outbox message reuses it as its message_id.
        var requestId = await host.ScalarAsync<Guid>("select request_id from evaluation.model_operation_request where scope_key = $1", scope);
        Assert.Equal(1, await host.ScalarAsync<long>("select count(*) from evaluation.model_operation_status_event where request_id = $1", requestId));
        Assert.Equal("ModelOperationRequested", await host.ScalarAsync<string>("select event_type from building_blocks.outbox_message where message_id = $1", requestId));
        // After a successful dispatch the lease is cleared, last_dispatched_at is set and
        // next_due_at moves into the future, so the row is no longer due.
        Assert.True(await host.ScalarAsync<bool>(
            "select lease_owner is null and last_dispatched_at is not null and next_due_at > now() from evaluation.model_operation_schedule where schedule_id = $1", scheduleId));

        // The same idempotency key again creates nothing more.
        var key = await host.ScalarAsync<string>("select idempotency_key from evaluation.model_operation_request where scope_key = $1", scope);
        // The scheduled job is called directly rather than through Hangfire, with the schedule's
        // own id, operation, scope and mode plus the stored key. The count must stay at one.
        using (var serviceScope = host.Services.CreateScope())
            await ActivatorUtilities.CreateInstance<ScheduledModelOperationJob>(serviceScope.ServiceProvider)
                .ExecuteAsync(scheduleId, "J10", scope, "EVALUATION_ONLY", key!);
        Assert.Equal(1, await CountAsync("evaluation.model_operation_request", scope));
    }

    [Fact]
    public async Task Scope_without_an_approved_context_yields_no_request()
    {
        // This scope was never seeded, so it has no registry or dataset rows. The job must return
        // without inserting anything.
        var scope = $"scope-{Guid.NewGuid():N}";
        using var serviceScope = host.Services.CreateScope();
        await ActivatorUtilities.CreateInstance<ScheduledModelOperationJob>(serviceScope.ServiceProvider)
            .ExecuteAsync(Guid.NewGuid(), "J10", scope, "EVALUATION_ONLY", $"key-{scope}");
        Assert.Equal(0, await CountAsync("evaluation.model_operation_request", scope));
    }

    /// <summary>
    /// Create always throws, standing in for an unreachable job store. ChangeState just returns
    /// false.
    /// </summary>
    private sealed class FailingJobClient : IBackgroundJobClient
    {
        public string Create(Job job, IState state) => throw new InvalidOperationException("storage down");
        public bool ChangeState(string jobId, IState state, string expectedState) => false;
    }

    [Fact]
    public async Task Lease_is_released_with_DISPATCH_FAILED_when_the_job_cannot_be_created()
    {
        var scope = await SeedApprovedScopeAsync();
        var scheduleId = await SeedDueScheduleAsync(scope);
        // The due time is captured first so that the postponement can be measured afterwards.
        var dueBefore = await host.ScalarAsync<DateTime>("select next_due_at from evaluation.model_operation_schedule where schedule_id = $1", scheduleId);

        using var serviceScope = host.Services.CreateScope();
        // The dispatcher is built by hand so that only the job client is swapped out. The
        // repository and clock still come from the container.
        var job = new ModelOperationsDispatcherJob(
            serviceScope.ServiceProvider.GetRequiredService<IModelScheduleRepository>(),
            new FailingJobClient(),
            serviceScope.ServiceProvider.GetRequiredService<IClock>(),
            NullLogger<ModelOperationsDispatcherJob>.Instance);
        // If the exception from Create escaped ExecuteAsync, this await would fail the test, so
        // the dispatcher must catch it per schedule.
        await job.ExecuteAsync();

        Assert.Equal("DISPATCH_FAILED", await host.ScalarAsync<string>("select last_error_code from evaluation.model_operation_schedule where schedule_id = $1", scheduleId));
        Assert.True(await host.ScalarAsync<bool>("select lease_owner is null from evaluation.model_operation_schedule where schedule_id = $1", scheduleId));
        // The schedule must be pushed back at least one hour from its old due time; for example,
        // due 10:00 means next due no earlier than 11:00.
        Assert.True(await host.ScalarAsync<DateTime>("select next_due_at from evaluation.model_operation_schedule where schedule_id = $1", scheduleId) >= dueBefore.AddHours(1));
        Assert.Equal(0, await CountAsync("evaluation.model_operation_request", scope));
    }

    [Fact]
    public void Next_due_time_follows_the_catch_up_policy()
    {
        // Now is 10 March at 10:00 UTC; the last due time is 7 March at 09:00, three days and one
        // hour earlier.
        var now = new DateTimeOffset(2026, 3, 10, 10, 0, 0, TimeSpan.Zero);
        var threeDaysBack = new DateTimeOffset(2026, 3, 7, 9, 0, 0, TimeSpan.Zero);

        // ALL_WITH_LIMIT steps one cadence from the last due time to 8 March 09:00, even though
        // that is still before now.
        Assert.Equal(threeDaysBack.AddDays(1), ScheduleOccurrencePlanner.GetNextDueAt(threeDaysBack, "DAILY", "ALL_WITH_LIMIT", 5, now));
        // LATEST_ONLY jumps to the first 09:00 after now. Since 10 March 09:00 has already passed
        // at 10:00, that is 11 March.
        Assert.Equal(new DateTimeOffset(2026, 3, 11, 9, 0, 0, TimeSpan.Zero), ScheduleOccurrencePlanner.GetNextDueAt(threeDaysBack, "DAILY", "LATEST_ONLY", 5, now));
        // One week after 7 March 09:00 is 14 March 09:00, which is already after now, so
        // SKIP_MISSED lands there.
        Assert.Equal(new DateTimeOffset(2026, 3, 14, 9, 0, 0, TimeSpan.Zero), ScheduleOccurrencePlanner.GetNextDueAt(threeDaysBack, "WEEKLY", "SKIP_MISSED", 5, now));
        // A policy name the planner does not know raises InvalidOperationException.
        Assert.Throws<InvalidOperationException>(() => ScheduleOccurrencePlanner.GetNextDueAt(threeDaysBack, "DAILY", "EVERYTHING", 5, now));
        // A catch-up limit of 32 is rejected, while 5 is accepted on the lines above.
        Assert.Throws<ArgumentOutOfRangeException>(() => ScheduleOccurrencePlanner.GetNextDueAt(threeDaysBack, "DAILY", "LATEST_ONLY", 32, now));
    }
}
