/*
 * Declares the storage contract for schedule leases: due operations are acquired in a batch under
 * a lease owner, and each one's lease is later either marked dispatched or released, with the same
 * lease owner passed in every call.
 */
namespace ObleNor.Modules.ModelOperations.Application;

/// <summary>
/// Persistence boundary for schedule leasing and dispatch state.
/// </summary>
public interface IModelScheduleRepository
{
    /// <summary>
    /// The limit parameter bounds the batch size, and leaseDuration sets how long the leaseOwner
    /// holds each acquired schedule.
    /// </summary>
    Task<IReadOnlyList<DueModelOperation>> AcquireDueAsync(
        DateTimeOffset now,
        string leaseOwner,
        TimeSpan leaseDuration,
        int limit,
        CancellationToken cancellationToken);

    /// <summary>
    /// Records the background job id, the dispatch time and the next due time for one leased
    /// schedule.
    /// </summary>
    Task MarkDispatchedAsync(
        Guid scheduleId,
        string leaseOwner,
        string backgroundJobId,
        DateTimeOffset dispatchedAt,
        DateTimeOffset nextDueAt,
        CancellationToken cancellationToken);

    /// <summary>
    /// Ends a lease without a dispatch and records a reason code and a release time.
    /// </summary>
    Task ReleaseAsync(
        Guid scheduleId,
        string leaseOwner,
        string reasonCode,
        DateTimeOffset releasedAt,
        CancellationToken cancellationToken);
}
