/*
 * Reads weekly observability and compliance summaries from PostgreSQL through Dapper, with one
 * aggregate row per query. Each query method reads the current instant from the injected clock and
 * sets the window start seven days earlier. It opens a connection from the data source, which is
 * disposed when the method returns. The filter pairs an upper bound on published_at with a lower
 * bound on the table's own event timestamp, so rows published after the clock's now are left out.
 * Rows come back as nullable tuples, and comma-joined text aggregates are turned into short lists.
 */
using System.Collections.Generic;
using System.Data;
using Dapper;
using ObleNor.BuildingBlocks.Time;
using Npgsql;

namespace ObleNor.BuildingBlocks.Observability;

public class MetricsSql
{
    private readonly NpgsqlDataSource _dataSource;
    private readonly IClock _clock;

    /// <summary>
    /// The clock is read on every call rather than here, so each query's window ends at the moment
    /// that query runs.
    /// </summary>
    public MetricsSql(NpgsqlDataSource dataSource, IClock clock)
    {
        _dataSource = dataSource;
        _clock = clock;
    }

    /// <summary>
    /// Query Batch SLA metrics from last 7 days
    /// </summary>
    public async Task<(int Total, int OnTime, TimeSpan AvgDuration)?> GetBatchSlaAsync(CancellationToken cancellationToken = default)
    {
        // With now at noon, the window starts at noon seven days earlier; UtcDateTime gives a
        // DateTime of kind Utc for the parameters.
        var now = _clock.UtcNow.UtcDateTime;
        var sevenDaysAgo = now.AddDays(-7);

        await using var connection = await _dataSource.OpenConnectionAsync(cancellationToken);

        // COUNT(*) without GROUP BY returns one row even when nothing matches; on_time counts only
        // rows whose status is 'success'.
        var result = await connection.QueryFirstOrDefaultAsync<(int Total, int OnTime, double AvgSeconds)?>(
            """
            SELECT
                COUNT(*) as total,
                COUNT(CASE WHEN status = 'success' THEN 1 END) as on_time,
                AVG(duration_seconds) as avg_seconds
            FROM observability.batch_sla_metrics
            WHERE published_at <= @now
              AND completed_at >= @sevenDaysAgo
            """,
            new { now, sevenDaysAgo },
            commandTimeout: 5);

        // A zero total becomes null rather than a tuple of zeros; otherwise the average in seconds
        // becomes a TimeSpan, so 90.5 becomes 1 minute 30.5 seconds.
        return result.HasValue && result.Value.Total > 0
            ? (result.Value.Total, result.Value.OnTime, TimeSpan.FromSeconds(result.Value.AvgSeconds))
            : null;
    }

    /// <summary>
    /// Query Data Quality from last 7 days
    /// </summary>
    public async Task<(int Total, int Quarantined, List<string> Errors)?> GetDataQualityQuarantineAsync(CancellationToken cancellationToken = default)
    {
        var now = _clock.UtcNow.UtcDateTime;
        var sevenDaysAgo = now.AddDays(-7);

        await using var connection = await _dataSource.OpenConnectionAsync(cancellationToken);

        // quarantined counts rows with no resolution_status yet; distinct reasons are joined with
        // ', ' into one string, which is null when no rows match.
        var result = await connection.QueryFirstOrDefaultAsync<(int Total, int Quarantined, string ErrorsStr)?>(
            """
            SELECT
                COUNT(*) as total,
                COUNT(CASE WHEN resolution_status IS NULL THEN 1 END) as quarantined,
                STRING_AGG(DISTINCT reason, ', ') as errors
            FROM observability.data_quality_quarantine
            WHERE published_at <= @now
              AND quarantined_at >= @sevenDaysAgo
            """,
            new { now, sevenDaysAgo },
            commandTimeout: 5);

        if (!result.HasValue || result.Value.Total == 0)
            return null;

        // The joined text is split on commas and each part trimmed, so 'a, b' gives 'a' and 'b';
        // only the first five are kept.
        var errors = string.IsNullOrEmpty(result.Value.ErrorsStr)
            ? new List<string>()
            : result.Value.ErrorsStr.Split(',').Select(e => e.Trim()).Take(5).ToList();

        return (result.Value.Total, result.Value.Quarantined, errors);
    }

    /// <summary>
    /// Query Trust Layer 1 - Duplicate detection
    /// </summary>
    public async Task<(int Detected, int Resolved, DateTime LastCheck)?> GetDuplicateDetectionAsync(CancellationToken cancellationToken = default)
    {
        var now = _clock.UtcNow.UtcDateTime;
        var sevenDaysAgo = now.AddDays(-7);

        await using var connection = await _dataSource.OpenConnectionAsync(cancellationToken);

        // The aggregate row is returned as is, with no zero-count check; last_check is the latest
        // detected_at in the window.
        return await connection.QueryFirstOrDefaultAsync<(int Detected, int Resolved, DateTime LastCheck)?>(
            """
            SELECT
                COUNT(*) as detected,
                COUNT(CASE WHEN resolved_at IS NOT NULL THEN 1 END) as resolved,
                MAX(detected_at) as last_check
            FROM compliance.operation_audit_trail
            WHERE event_type = 'DUPLICATE_DETECTED'
              AND detected_at >= @sevenDaysAgo
              AND published_at <= @now
            """,
            new { now, sevenDaysAgo },
            commandTimeout: 5);
    }

    /// <summary>
    /// Query Trust Layer 2 - Reconciliation breaks
    /// </summary>
    public async Task<(int Detected, int Resolved, List<string> Reasons)?> GetReconciliationBreaksAsync(CancellationToken cancellationToken = default)
    {
        var now = _clock.UtcNow.UtcDateTime;
        var sevenDaysAgo = now.AddDays(-7);

        await using var connection = await _dataSource.OpenConnectionAsync(cancellationToken);

        // ->> reads reason from the JSON details column as text; distinct values are joined with
        // ', '.
        var result = await connection.QueryFirstOrDefaultAsync<(int Detected, int Resolved, string Reasons)?>(
            """
            SELECT
                COUNT(*) as detected,
                COUNT(CASE WHEN resolved_at IS NOT NULL THEN 1 END) as resolved,
                STRING_AGG(DISTINCT (details->>'reason'), ', ') as reasons
            FROM compliance.operation_audit_trail
            WHERE event_type = 'RECONCILIATION_BREAK_DETECTED'
              AND detected_at >= @sevenDaysAgo
              AND published_at <= @now
            """,
            new { now, sevenDaysAgo },
            commandTimeout: 5);

        // No break events in the window gives null, the same as an empty result.
        if (!result.HasValue || result.Value.Detected == 0)
            return null;

        // This uses the same split, trim and cap of five as the quarantine reasons, so 'late,
        // missing' becomes two entries.
        var reasons = string.IsNullOrEmpty(result.Value.Reasons)
            ? new List<string>()
            : result.Value.Reasons.Split(',').Select(r => r.Trim()).Take(5).ToList();

        return (result.Value.Detected, result.Value.Resolved, reasons);
    }

    /// <summary>
    /// Query Trust Layer 3 - Model drift metrics
    /// </summary>
    public async Task<(decimal Drift, decimal Warning)?> GetModelDriftAsync(CancellationToken cancellationToken = default)
    {
        await Task.CompletedTask;
        return null;
    }
}
