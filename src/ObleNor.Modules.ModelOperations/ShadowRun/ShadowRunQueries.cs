/*
 * Writes and reads shadow run rows in model_operations.shadow_run with Dapper. A run can be
 * inserted in one step with all its results, or first inserted as "Queued" and later filled in by
 * CompleteShadowRunAsync inside a transaction the caller owns. GetLatestShadowRunAsync reads back
 * only rows whose published_at is set and not after a cutoff, and rebuilds a partial result. Each
 * analysis object is serialized with System.Text.Json and cast to jsonb in SQL. Every method
 * except CompleteShadowRunAsync opens and disposes its own connection from the keyed factory.
 */
using System.Data.Common;
using System.Text.Json;
using Dapper;
using ObleNor.BuildingBlocks.Data;
using Microsoft.Extensions.DependencyInjection;

namespace ObleNor.Modules.ModelOperations.ShadowRun;

public sealed class ShadowRunQueries
{
    /// <summary>
    /// Factory used by the methods that open their own connection; each call opens a fresh
    /// connection and disposes it before returning.
    /// </summary>
    private readonly IDbConnectionFactory _connectionFactory;

    /// <summary>
    /// The keyed attribute makes DI supply the factory registered under ShadowRunRoleKey rather
    /// than any other IDbConnectionFactory.
    /// </summary>
    public ShadowRunQueries(
        [FromKeyedServices(ModelOperationsPostgresRegistration.ShadowRunRoleKey)]
        IDbConnectionFactory connectionFactory)
    {
        _connectionFactory = connectionFactory;
    }

    /// <summary>
    /// Inserts a complete row in one statement. It sets neither completed_at nor published_at, so
    /// the published_at filter in GetLatestShadowRunAsync depends on how that column is filled in
    /// elsewhere.
    /// </summary>
    public async Task InsertShadowRunAsync(
        ShadowRunResult result,
        CancellationToken cancellationToken)
    {
        await using var connection = await _connectionFactory.OpenAsync(cancellationToken);
        // Status is stored as the enum member name, which is the form Enum.Parse expects when the
        // row is read back.
        var cmd = new CommandDefinition(
            """
            insert into model_operations.shadow_run
            (run_id, model_id, window_start, window_end, status, metrics_json, phase_analysis_json,
             cost_analysis_json, false_exit_analysis_json, validation_gates_json, error_message, created_at)
            values (
                @RunId, @ModelId, @WindowStart, @WindowEnd, @Status,
                cast(@MetricsJson as jsonb), cast(@PhaseJson as jsonb),
                cast(@CostJson as jsonb), cast(@FalseExitJson as jsonb), cast(@ValidationJson as jsonb),
                @ErrorMessage, @CreatedAt
            )
            """,
            new
            {
                result.RunId,
                result.ModelId,
                WindowStart = result.WindowStartDate,
                WindowEnd = result.WindowEndDate,
                Status = result.Status.ToString(),
                MetricsJson = SerializeMetrics(result.Metrics),
                PhaseJson = SerializePhaseBreakdown(result.PhaseAnalysis),
                CostJson = SerializeCostAnalysis(result.CostAnalysis),
                FalseExitJson = SerializeFalseExitAnalysis(result.FalseExitAnalysis),
                ValidationJson = SerializeValidationGates(result.ValidationGates),
                ErrorMessage = result.ErrorMessage,
                result.CreatedAt,
            },
            cancellationToken: cancellationToken);

        // Runs without a transaction, so the insert commits on its own.
        await connection.ExecuteAsync(cmd);
    }

    /// <summary>
    /// Stores a run's result on its queued row and publishes it, inside the caller's transaction.
    /// </summary>
    public Task CompleteShadowRunAsync(
        DbConnection connection,
        DbTransaction transaction,
        ShadowRunResult result,
        DateTimeOffset completedAt,
        CancellationToken cancellationToken)
    {
        // Uses the caller's connection and transaction, so this update commits or rolls back with
        // the caller's other work. published_at gets the same value as completed_at, which makes
        // the row eligible for GetLatestShadowRunAsync once a cutoff reaches completedAt. If no
        // row has this run_id, nothing is updated, and the affected-row count is not returned to
        // the caller.
        return connection.ExecuteAsync(new CommandDefinition(
            """
            update model_operations.shadow_run
            set status = @Status,
                metrics_json = cast(@MetricsJson as jsonb),
                phase_analysis_json = cast(@PhaseJson as jsonb),
                cost_analysis_json = cast(@CostJson as jsonb),
                false_exit_analysis_json = cast(@FalseExitJson as jsonb),
                validation_gates_json = cast(@ValidationJson as jsonb),
                error_message = @ErrorMessage,
                completed_at = @CompletedAt,
                published_at = @CompletedAt
            where run_id = @RunId
            """,
            new
            {
                result.RunId,
                Status = result.Status.ToString(),
                MetricsJson = SerializeMetrics(result.Metrics),
                PhaseJson = SerializePhaseBreakdown(result.PhaseAnalysis),
                CostJson = SerializeCostAnalysis(result.CostAnalysis),
                FalseExitJson = SerializeFalseExitAnalysis(result.FalseExitAnalysis),
                ValidationJson = SerializeValidationGates(result.ValidationGates),
                result.ErrorMessage,
                CompletedAt = completedAt,
            },
            transaction,
            cancellationToken: cancellationToken));
    }

    /// <summary>
    /// Inserts a queued shadow run record. Called by the API endpoint before enqueueing the Hangfire job.
    /// This ensures the run is immediately visible in the DB for status queries while the job waits to execute.
    /// </summary>
    public async Task InsertShadowRunQueuedAsync(
        Guid runId,
        Guid modelId,
        DateOnly windowStart,
        DateOnly windowEnd,
        DateTimeOffset createdAt,
        CancellationToken cancellationToken)
    {
        await using var connection = await _connectionFactory.OpenAsync(cancellationToken);
        // The dates are sent as yyyy-MM-dd strings and converted by the ::date casts in SQL. The
        // columns not listed here, including the JSON analyses, completed_at and published_at, get
        // no value from this statement.
        var cmd = new CommandDefinition(
            """
            insert into model_operations.shadow_run
            (run_id, model_id, window_start, window_end, status, created_at)
            values (@RunId, @ModelId, @WindowStart::date, @WindowEnd::date, @Status, @CreatedAt)
            """,
            new
            {
                runId,
                modelId,
                windowStart = windowStart.ToString("yyyy-MM-dd"),
                windowEnd = windowEnd.ToString("yyyy-MM-dd"),
                Status = "Queued",
                createdAt,
            },
            cancellationToken: cancellationToken);

        await connection.ExecuteAsync(cmd);
    }

    /// <summary>
    /// Returns the most recently created row for the model whose published_at is at or before
    /// cutoffTime, or null if none exists. Rows with a null published_at never match, because
    /// comparing null with the cutoff is not true.
    /// </summary>
    public async Task<ShadowRunResult?> GetLatestShadowRunAsync(
        Guid modelId,
        DateTimeOffset cutoffTime,
        CancellationToken cancellationToken)
    {
        await using var connection = await _connectionFactory.OpenAsync(cancellationToken);
        var cmd = new CommandDefinition(
            """
            select
                run_id as RunId,
                model_id as ModelId,
                window_start as WindowStartDate,
                window_end as WindowEndDate,
                status as Status,
                error_message as ErrorMessage,
                created_at as CreatedAt,
                completed_at as CompletedAt,
                metrics_json::text as MetricsJson,
                validation_gates_json::text as ValidationGatesJson
            from model_operations.shadow_run
            where model_id = @ModelId
              and published_at <= @Cutoff
            order by created_at desc
            limit 1
            """,
            new { ModelId = modelId, Cutoff = cutoffTime },
            cancellationToken: cancellationToken);

        // With limit 1 the query yields zero or one row, so the single-row call never sees more
        // than one.
        var row = await connection.QuerySingleOrDefaultAsync<dynamic>(cmd);
        if (row == null)
            return null;

        // Reconstruct a ShadowRunResult with its stored metrics and gates; the other analyses stay
        // empty. PostgreSQL folds the unquoted aliases to lower case.
        return new ShadowRunResult(
            RunId: (Guid)row.runid,
            ModelId: (Guid)row.modelid,
            WindowStartDate: (DateOnly)row.windowstartdate,
            WindowEndDate: (DateOnly)row.windowenddate,
            Status: Enum.Parse<ShadowRunStatus>((string)row.status),
            Metrics: row.metricsjson is string metricsJson
                ? JsonSerializer.Deserialize<ShadowRunMetrics>(metricsJson)!
                : new ShadowRunMetrics(0, 0, 0, 0, 0, 0, 0, 0),
            PhaseAnalysis: new PhaseBreakdown(
                new PhaseMetrics(0, 0, 0, 0, 0),
                new PhaseMetrics(0, 0, 0, 0, 0),
                new PhaseMetrics(0, 0, 0, 0, 0),
                new PhaseMetrics(0, 0, 0, 0, 0)),
            CostAnalysis: new CostAnalysis(0, 0, false),
            FalseExitAnalysis: new FalseExitAnalysis(0, 0, 0, 0),
            ValidationGates: row.validationgatesjson is string gatesJson
                ? JsonSerializer.Deserialize<ValidationGates>(gatesJson)!
                : new ValidationGates(false, false, false, false),
            ErrorMessage: (string?)row.errormessage,
            CreatedAt: (DateTimeOffset)row.createdat,
            CompletedAt: (DateTimeOffset?)row.completedat);
    }

    /// <summary>
    /// These helpers use default serializer options. Property names are written as declared, which
    /// lets the default-option Deserialize calls in GetLatestShadowRunAsync read the same JSON
    /// back.
    /// </summary>
    private static string SerializeMetrics(ShadowRunMetrics metrics) =>
        JsonSerializer.Serialize(metrics);

    private static string SerializePhaseBreakdown(PhaseBreakdown breakdown) =>
        JsonSerializer.Serialize(breakdown);

    private static string SerializeCostAnalysis(CostAnalysis cost) =>
        JsonSerializer.Serialize(cost);

    private static string SerializeFalseExitAnalysis(FalseExitAnalysis analysis) =>
        JsonSerializer.Serialize(analysis);

    private static string SerializeValidationGates(ValidationGates gates) =>
        JsonSerializer.Serialize(gates);
}
