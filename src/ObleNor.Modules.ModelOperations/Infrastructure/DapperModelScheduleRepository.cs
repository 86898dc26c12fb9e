/*
 * Leases due model-operation schedules to one worker and later either advances or releases them.
 * AcquireDueAsync claims up to a limit of enabled, due rows whose lease is absent or expired. It
 * sets the lease owner and expiry and bumps dispatch_revision. MarkDispatchedAsync and
 * ReleaseAsync both act only while the caller still owns the lease, so each acquired schedule is
 * expected to end in one of them.
 */
using Dapper;
using ObleNor.BuildingBlocks.Data;
using ObleNor.Modules.ModelOperations.Application;

namespace ObleNor.Modules.ModelOperations.Infrastructure;

public sealed class DapperModelScheduleRepository(IDbConnectionFactory connectionFactory) : IModelScheduleRepository
{
    /// <summary>
    /// FOR UPDATE SKIP LOCKED lets concurrent pollers claim disjoint rows. An expired lease,
    /// meaning lease_until is before Now, makes a row claimable again. IdempotencyKey joins the
    /// operation code, scope, schedule version and due time in UTC to the second. A re-acquired
    /// slot therefore yields the same key until next_due_at or schedule_version changes.
    /// </summary>
    private const string AcquireSql = """
with due as (
    select schedule_id
    from evaluation.model_operation_schedule
    where enabled = true
      and next_due_at <= @Now
      and (lease_until is null or lease_until < @Now)
    order by next_due_at, operation_code, scope_key
    for update skip locked
    limit @Limit
)
update evaluation.model_operation_schedule s
set lease_owner = @LeaseOwner,
    lease_until = @LeaseUntil,
    dispatch_revision = dispatch_revision + 1,
    updated_at = @Now
from due
where s.schedule_id = due.schedule_id
returning s.schedule_id as ScheduleId,
          s.operation_code as OperationCode,
          s.scope_key as ScopeKey,
          s.cadence as Cadence,
          s.automation_mode as AutomationMode,
          s.queue_name as Queue,
          concat(s.operation_code, ':', s.scope_key, ':', s.schedule_version, ':', to_char(s.next_due_at at time zone 'UTC', 'YYYYMMDDHH24MISS')) as IdempotencyKey,
          s.schedule_version as ScheduleVersion,
          s.next_due_at as ScheduledFor,
          s.catch_up_policy as CatchUpPolicy,
          s.max_catch_up as MaxCatchUp;
""";

    /// <summary>
    /// The lease_owner guard means a worker whose lease was taken over updates nothing.
    /// </summary>
    private const string DispatchedSql = """
update evaluation.model_operation_schedule
set last_dispatched_at = @DispatchedAt,
    last_background_job_id = @BackgroundJobId,
    next_due_at = @NextDueAt,
    lease_owner = null,
    lease_until = null,
    last_error_code = null,
    updated_at = @DispatchedAt
where schedule_id = @ScheduleId and lease_owner = @LeaseOwner;
""";

    /// <summary>
    /// The new due time is one hour after the later of the old due time and the release time. For
    /// example, due at 10:00 and released at 10:20 gives 11:20, while due at 12:00 and released at
    /// 10:20 gives 13:00.
    /// </summary>
    private const string ReleaseSql = """
update evaluation.model_operation_schedule
set lease_owner = null,
    lease_until = null,
    last_error_code = @ReasonCode,
    next_due_at = greatest(next_due_at, @ReleasedAt) + interval '1 hour',
    updated_at = @ReleasedAt
where schedule_id = @ScheduleId and lease_owner = @LeaseOwner;
""";

    public async Task<IReadOnlyList<DueModelOperation>> AcquireDueAsync(DateTimeOffset now, string leaseOwner, TimeSpan leaseDuration, int limit, CancellationToken cancellationToken)
    {
        var connection = await connectionFactory.OpenAsync(cancellationToken);
        await using var _ = connection;
        // The lease expires at now plus leaseDuration. With now at 10:00 and a 5-minute duration,
        // other pollers can reclaim the row once their Now passes 10:05.
        var due = await connection.QueryAsync<DueModelOperation>(new CommandDefinition(AcquireSql, new { Now = now, LeaseOwner = leaseOwner, LeaseUntil = now.Add(leaseDuration), Limit = limit }, cancellationToken: cancellationToken));
        return due.AsList();
    }

    public async Task MarkDispatchedAsync(Guid scheduleId, string leaseOwner, string backgroundJobId, DateTimeOffset dispatchedAt, DateTimeOffset nextDueAt, CancellationToken cancellationToken)
    {
        var connection = await connectionFactory.OpenAsync(cancellationToken);
        await using var _ = connection;
        var affected = await connection.ExecuteAsync(new CommandDefinition(DispatchedSql, new { ScheduleId = scheduleId, LeaseOwner = leaseOwner, BackgroundJobId = backgroundJobId, DispatchedAt = dispatchedAt, NextDueAt = nextDueAt }, cancellationToken: cancellationToken));
        // Zero rows means another owner holds the lease or it was cleared, so the dispatch is
        // reported as failed.
        if (affected != 1)
        {
            throw new InvalidOperationException("Schedule lease was lost before dispatch completion.");
        }
    }

    public async Task ReleaseAsync(Guid scheduleId, string leaseOwner, string reasonCode, DateTimeOffset releasedAt, CancellationToken cancellationToken)
    {
        var connection = await connectionFactory.OpenAsync(cancellationToken);
        await using var _ = connection;
        // The affected count is ignored, so releasing a lease that is no longer owned does nothing
        // and does not throw.
        await connection.ExecuteAsync(new CommandDefinition(ReleaseSql, new { ScheduleId = scheduleId, LeaseOwner = leaseOwner, ReasonCode = reasonCode, ReleasedAt = releasedAt }, cancellationToken: cancellationToken));
    }
}
