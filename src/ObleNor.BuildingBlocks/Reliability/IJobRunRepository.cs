/*
 * Declares persistence for job runs: a start attempt reporting whether it took effect, heartbeats
 * by run id, and completion, plus the statuses a run can hold.
 */
namespace ObleNor.BuildingBlocks.Reliability;

public interface IJobRunRepository
{
    Task<bool> TryStartAsync(JobRunStart start, CancellationToken cancellationToken);

    Task HeartbeatAsync(Guid jobRunId, DateTimeOffset at, CancellationToken cancellationToken);

    Task CompleteAsync(JobRunCompletion completion, CancellationToken cancellationToken);
}

public enum JobRunStatus
{
    Requested,
    Running,
    Succeeded,
    BusinessHold,
    Quarantined,
    Failed,
    DeadLettered
}
