/*
 * Tracks job runs in a table. TryStartAsync inserts a Running row guarded by an idempotency key,
 * HeartbeatAsync refreshes its heartbeat time, and CompleteAsync moves it to a final status. Each
 * call opens and disposes its own connection, so none shares a transaction with the caller's work.
 * Heartbeat and completion match only rows still Running, so neither update touches a run once it
 * has left Running.
 */
using Dapper;
using ObleNor.BuildingBlocks.Data;

namespace ObleNor.BuildingBlocks.Reliability;

public sealed class DapperJobRunRepository : IJobRunRepository
{
    private readonly IDbConnectionFactory _connectionFactory;

    /// <summary>
    /// The request time fills both started_at and heartbeat_at, and the version set's CodeSha and
    /// DatasetId go into the app_version and data_version columns.
    /// </summary>
    private const string InsertSql = """
insert into building_blocks.job_run
(job_run_id, job_type, job_version, scope_key, idempotency_key, watermark,
 app_version, model_version, config_version, data_version, contract_version,
 status, input_hash, started_at, heartbeat_at, trace_id)
values
(@JobRunId, @JobType, @JobVersion, @ScopeKey, @IdempotencyKey, @Watermark,
 @CodeSha, @ModelVersion, @ConfigVersion, @DatasetId, @ContractVersion,
 'Running', @InputHash, @RequestedAt, @RequestedAt, @TraceId)
on conflict (idempotency_key) do nothing;
""";

    private const string HeartbeatSql = """
update building_blocks.job_run
set heartbeat_at = @At
where job_run_id = @JobRunId and status = 'Running';
""";

    /// <summary>
    /// A null watermark keeps the stored one through coalesce, while output_hash and error_code are
    /// overwritten even when null.
    /// </summary>
    private const string CompleteSql = """
update building_blocks.job_run
set status = @Status,
    output_hash = @OutputHash,
    watermark = coalesce(@Watermark, watermark),
    error_code = @ErrorCode,
    finished_at = @FinishedAt,
    heartbeat_at = @FinishedAt
where job_run_id = @JobRunId and status = 'Running';
""";

    public DapperJobRunRepository(IDbConnectionFactory connectionFactory)
    {
        _connectionFactory = connectionFactory;
    }

    public async Task<bool> TryStartAsync(JobRunStart start, CancellationToken cancellationToken)
    {
        // Validation throws before any connection is opened, so a blank version field never
        // reaches the table.
        start.VersionSet.EnsureValid();
        await using var connection = await _connectionFactory.OpenAsync(cancellationToken);

        var rows = await connection.ExecuteAsync(new CommandDefinition(
            InsertSql,
            new
            {
                start.JobRunId,
                start.JobType,
                start.JobVersion,
                start.ScopeKey,
                start.IdempotencyKey,
                start.Watermark,
                CodeSha = start.VersionSet.CodeSha,
                start.VersionSet.ModelVersion,
                start.VersionSet.ConfigVersion,
                DatasetId = start.VersionSet.DatasetId,
                start.VersionSet.ContractVersion,
                start.InputHash,
                start.TraceId,
                start.RequestedAt,
            },
            cancellationToken: cancellationToken));

        // False means a run with this idempotency key already exists, whatever its status.
        return rows == 1;
    }

    public async Task HeartbeatAsync(Guid jobRunId, DateTimeOffset at, CancellationToken cancellationToken)
    {
        await using var connection = await _connectionFactory.OpenAsync(cancellationToken);
        // The row count is ignored, so a heartbeat for an unknown or finished run does nothing and
        // raises no error.
        await connection.ExecuteAsync(new CommandDefinition(
            HeartbeatSql,
            new { JobRunId = jobRunId, At = at },
            cancellationToken: cancellationToken));
    }

    public async Task CompleteAsync(JobRunCompletion completion, CancellationToken cancellationToken)
    {
        await using var connection = await _connectionFactory.OpenAsync(cancellationToken);
        var rows = await connection.ExecuteAsync(new CommandDefinition(
            CompleteSql,
            new
            {
                completion.JobRunId,
                Status = completion.Status.ToString(),
                completion.OutputHash,
                completion.Watermark,
                completion.ErrorCode,
                completion.FinishedAt,
            },
            cancellationToken: cancellationToken));

        // Zero rows covers both an unknown run id and a run already completed; the status text
        // compared against 'Running' is Status.ToString().
        if (rows != 1)
        {
            throw new InvalidOperationException("Job run is absent or no longer Running.");
        }
    }
}
