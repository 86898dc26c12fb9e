/*
 * Registers or removes the recurring Hangfire job that runs
 * ModelOperationsDispatcherJob.ExecuteAsync, keyed by one fixed id so repeated calls update a
 * single registration.
 */
using Hangfire;
using Microsoft.Extensions.DependencyInjection;

namespace ObleNor.Modules.ModelOperations.Scheduling;

public static class ModelOperationsScheduler
{
    public const string DispatcherJobId = "model-operations-dispatcher-v1";

    public static void RegisterModelOperationsSchedules(
        this IServiceProvider services,
        bool dispatcherEnabled,
        string dispatcherCron)
    {
        // The cron is checked even when the job is disabled, so a blank value fails either way.
        ArgumentException.ThrowIfNullOrWhiteSpace(dispatcherCron);

        var manager = services.GetRequiredService<IRecurringJobManager>();
        if (!dispatcherEnabled)
        {
            // Removing by id stops a job registered by an earlier run.
            manager.RemoveIfExists(DispatcherJobId);
            return;
        }

        manager.AddOrUpdate<ModelOperationsDispatcherJob>(
            DispatcherJobId,
            job => job.ExecuteAsync(),
            dispatcherCron,
            new RecurringJobOptions { TimeZone = TimeZoneInfo.Utc });
    }
}
