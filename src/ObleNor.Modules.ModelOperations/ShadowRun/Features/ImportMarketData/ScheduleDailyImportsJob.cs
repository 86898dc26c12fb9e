/*
 * Starts the daily import for the three market data sources at once and logs whether all of them
 * succeeded. The import date is the current UTC date from the injected clock, and one correlation
 * id is shared by the three commands, each of which goes through ImportMarketDataHandler. A
 * failure in any single source is logged and turned into a failed result, so it neither stops the
 * others nor fails the job.
 */
using Hangfire;
using Microsoft.Extensions.Logging;
using ObleNor.BuildingBlocks.Time;

namespace ObleNor.Modules.ModelOperations.ShadowRun.Features.ImportMarketData;

/// <summary>
/// Hangfire daily job for market data imports.
/// </summary>
public sealed class ScheduleDailyImportsJob
{
    private readonly ImportMarketDataHandler _handler;
    private readonly IBackgroundJobClient _jobClient;
    private readonly IClock _clock;
    private readonly ILogger<ScheduleDailyImportsJob> _logger;

    public ScheduleDailyImportsJob(
        ImportMarketDataHandler handler,
        IBackgroundJobClient jobClient,
        IClock clock,
        ILogger<ScheduleDailyImportsJob> logger)
    {
        _handler = handler;
        _jobClient = jobClient;
        _clock = clock;
        _logger = logger;
    }

    /// <summary>
    /// Hangfire job: Import KRX, OpenDart, KIS market data daily.
    /// Queue: "q-evaluation"
    /// </summary>
    [Queue("q-evaluation")]
    public async Task ExecuteAsync(CancellationToken cancellationToken)
    {
        var now = _clock.UtcNow.UtcDateTime;
        // The date is cut from the UTC time, so the day imported is the UTC calendar day of the
        // run.
        var importDate = DateOnly.FromDateTime(now);
        var correlationId = Guid.NewGuid();

        _logger.LogInformation(
            "Starting daily market data imports: Date={ImportDate}, CorrelationId={CorrelationId}",
            importDate, correlationId);

        // Execute imports concurrently
        var krxTask = ExecuteApiImportAsync("krx", importDate, correlationId, cancellationToken);
        var openDartTask = ExecuteApiImportAsync("opendart", importDate, correlationId, cancellationToken);
        var kisTask = ExecuteApiImportAsync("kis", importDate, correlationId, cancellationToken);

        // ExecuteApiImportAsync never lets an exception escape, so WhenAll does not fault and
        // reading Result afterwards does not block.
        await Task.WhenAll(krxTask, openDartTask, kisTask);

        var results = new[] { krxTask.Result, openDartTask.Result, kisTask.Result };
        var allSuccess = results.All(r => r.success);

        _logger.LogInformation(
            "Daily imports completed: Date={ImportDate}, AllSuccess={AllSuccess}",
            importDate, allSuccess);

        if (!allSuccess)
        {
            _logger.LogWarning("Some imports failed; check observability.data_quality_quarantine for details");
        }
    }

    private async Task<ImportMarketDataResult> ExecuteApiImportAsync(
        string apiName,
        DateOnly importDate,
        Guid correlationId,
        CancellationToken cancellationToken)
    {
        try
        {
            // Each command gets an empty parameter set and its own idempotency key, while the
            // correlation id is the run's shared one; the handler's duplicate check matches on
            // correlation id and import date.
            var command = new ImportMarketDataCommand(
                apiName: apiName,
                importDate: importDate,
                parameters: new Dictionary<string, string>(),
                idempotencyKey: Guid.NewGuid(),
                correlationId: correlationId);

            var result = await _handler.HandleAsync(command, cancellationToken);
            _logger.LogInformation(
                "API import result: {ApiName} {Status} ({RowCount} rows)",
                apiName, result.success ? "SUCCESS" : "FAILURE", result.rowCount);

            return result;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "API import exception: {ApiName}", apiName);
            // Exceptions the handler rethrows, such as database errors or cancellation, become a
            // failed result with zero rows, which the caller counts against allSuccess.
            return new ImportMarketDataResult(
                success: false,
                apiName: apiName,
                rowCount: 0,
                checksum: "",
                isDuplicate: false,
                errorMessage: ex.Message);
        }
    }
}
