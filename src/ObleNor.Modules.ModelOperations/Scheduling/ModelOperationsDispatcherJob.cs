/*
 * Claims due model-operation schedules and turns each one into an enqueued
 * ScheduledModelOperationJob. A run leases up to 50 due schedules under an owner name of its own
 * and enqueues one job per schedule on that schedule's queue. It then records the Hangfire job id
 * together with the next due time from ScheduleOccurrencePlanner. A schedule that fails at any
 * step is logged and its lease released, and the loop carries on with the remaining schedules.
 */
using Hangfire;
using ObleNor.Modules.ModelOperations.Application;
using ObleNor.Modules.ModelOperations.Domain;
using ObleNor.BuildingBlocks.Time;
using Microsoft.Extensions.Logging;

namespace ObleNor.Modules.ModelOperations.Scheduling;

public sealed class ModelOperationsDispatcherJob
{
    private static readonly Action<ILogger, string, string, Exception?> LogDispatchFailed =
        LoggerMessage.Define<string, string>(
            LogLevel.Error,
            new EventId(1, nameof(LogDispatchFailed)),
            "Failed to dispatch model operation {OperationCode} for {ScopeKey}.");

    private readonly IModelScheduleRepository schedules;
    private readonly IBackgroundJobClient jobs;
    private readonly IClock clock;
    private readonly ILogger<ModelOperationsDispatcherJob> logger;

    public ModelOperationsDispatcherJob(
        IModelScheduleRepository schedules,
        IBackgroundJobClient jobs,
        IClock clock,
        ILogger<ModelOperationsDispatcherJob> logger)
    {
        this.schedules = schedules;
        this.jobs = jobs;
        this.clock = clock;
        this.logger = logger;
    }

    /// <summary>
    /// The 14-minute concurrency lock matches the 14-minute lease taken in ExecuteAsync. With zero
    /// attempts and the Delete action, a run that throws is removed rather than retried.
    /// </summary>
    [Queue("q-control")]
    [DisableConcurrentExecution(timeoutInSeconds: 14 * 60)]
    [AutomaticRetry(Attempts = 0, OnAttemptsExceeded = AttemptsExceededAction.Delete)]
    public async Task ExecuteAsync()
    {
        var now = clock.UtcNow;
        // Machine name plus a fresh GUID gives each run a distinct lease owner, which is passed
        // back on every mark and release call.
        var leaseOwner = $"dispatcher:{Environment.MachineName}:{Guid.NewGuid():N}";
        var due = await schedules.AcquireDueAsync(now, leaseOwner, TimeSpan.FromMinutes(14), limit: 50, CancellationToken.None);
        foreach (var item in due)
        {
            try
            {
                var job = Hangfire.Common.Job.FromExpression<ScheduledModelOperationJob>(handler => handler.ExecuteAsync(
                    item.ScheduleId,
                    item.OperationCode,
                    item.ScopeKey,
                    item.AutomationMode,
                    item.IdempotencyKey));
                // The job is enqueued before the schedule is marked, because MarkDispatchedAsync
                // needs the id that Create returns.
                var hangfireJobId = jobs.Create(job, new Hangfire.States.EnqueuedState(item.Queue));
                var nextDueAt = ScheduleOccurrencePlanner.GetNextDueAt(
                    item.ScheduledFor,
                    item.Cadence,
                    item.CatchUpPolicy,
                    item.MaxCatchUp,
                    now);
                await schedules.MarkDispatchedAsync(item.ScheduleId, leaseOwner, hangfireJobId, now, nextDueAt, CancellationToken.None);
            }
            catch (Exception ex)
            {
                LogDispatchFailed(logger, item.OperationCode, item.ScopeKey, ex);
                await schedules.ReleaseAsync(item.ScheduleId, leaseOwner, "DISPATCH_FAILED", now, CancellationToken.None);
            }
        }
    }
}
