/*
 * Runs one market data import for a single source, chosen by the command's ApiName of "krx",
 * "opendart" or "kis", and records the outcome as a row in that source's import table. HandleAsync
 * first looks for a row with the same correlation id and import date and, if one exists, returns a
 * duplicate result without calling any service. Otherwise it calls the matching data service,
 * counts the rows fetched, derives a short checksum from the source, date and count, and inserts a
 * SUCCESS or FAILURE row. Service errors become failure results, while database errors and unknown
 * source names are logged, recorded where possible and rethrown.
 */
using Dapper;
using Npgsql;
using Microsoft.Extensions.Logging;
using ObleNor.BuildingBlocks.Time;
using ObleNor.Modules.ModelOperations.ShadowRun.Services;

namespace ObleNor.Modules.ModelOperations.ShadowRun.Features.ImportMarketData;

/// <summary>
/// Import market data (KRX, OpenDart, KIS).
/// Called from Hangfire ScheduleDailyImportsJob; idempotent via correlation_id + import_at.
/// </summary>
public sealed class ImportMarketDataHandler
{
    /// <summary>
    /// Each database step opens its own connection from this string, so the duplicate check and the
    /// result insert do not share one.
    /// </summary>
    private readonly string _connectionString;
    private readonly IKrxDataService _krxService;
    private readonly IOpenDartDataService _openDartService;
    private readonly IKisDataService _kisService;
    private readonly IClock _clock;
    private readonly ILogger<ImportMarketDataHandler> _logger;

    public ImportMarketDataHandler(
        string connectionString,
        IKrxDataService krxService,
        IOpenDartDataService openDartService,
        IKisDataService kisService,
        IClock clock,
        ILogger<ImportMarketDataHandler> logger)
    {
        _connectionString = connectionString;
        _krxService = krxService;
        _openDartService = openDartService;
        _kisService = kisService;
        _clock = clock;
        _logger = logger;
    }

    public async Task<ImportMarketDataResult> HandleAsync(
        ImportMarketDataCommand command,
        CancellationToken cancellationToken)
    {
        // Start time for the duration logged at the end; both readings come from the injected
        // clock.
        var startTime = _clock.UtcNow.UtcDateTime;

        try
        {
            _logger.LogInformation(
                "Starting market data import: API={ApiName}, Date={ImportDate}, CorrelationId={CorrelationId}",
                command.ApiName, command.ImportDate, command.CorrelationId);

            using (var conn = new NpgsqlConnection(_connectionString))
            {
                await conn.OpenAsync(cancellationToken);

                // Check if import already exists (idempotency)
                var tableName = GetTableName(command.ApiName);
                // The table name comes only from GetTableName's fixed mapping, so an unknown
                // source throws here, before any service is called.
                var existing = await conn.QuerySingleOrDefaultAsync(
                    $"SELECT id FROM {tableName} WHERE correlation_id = @CorrelationId AND import_at = @ImportDate",
                    new { command.CorrelationId, command.ImportDate });

                if (existing != null)
                {
                    _logger.LogInformation("Duplicate import detected (idempotent replay): {CorrelationId}", command.CorrelationId);
                    // A replay reports success with zero rows and an empty checksum, and writes no
                    // new row.
                    return new ImportMarketDataResult(
                        success: true,
                        apiName: command.ApiName,
                        rowCount: 0,
                        checksum: "",
                        isDuplicate: true,
                        errorMessage: null);
                }
            }

            // Call appropriate data service
            var result = command.ApiName switch
            {
                "krx" => await ImportKrxDataAsync(command, cancellationToken),
                "opendart" => await ImportOpenDartDataAsync(command, cancellationToken),
                "kis" => await ImportKisDataAsync(command, cancellationToken),
                _ => throw new InvalidOperationException($"Unknown API: {command.ApiName}")
            };

            // Each import helper catches its own service errors, so a failed fetch arrives here as
            // success false with a message rather than as an exception.
            var (success, rowCount, errorMessage) = result;

            // Compute checksum (SHA256 of import summary)
            var checksum = ComputeChecksum($"{command.ApiName}:{command.ImportDate}:{rowCount}");

            // Record import result
            await LogImportResultAsync(
                command,
                success ? "SUCCESS" : "FAILURE",
                rowCount,
                checksum,
                errorMessage,
                cancellationToken);

            // The duration covers the duplicate check, the fetch and the insert.
            var duration = (_clock.UtcNow.UtcDateTime - startTime);
            _logger.LogInformation(
                "Market data import completed: API={ApiName}, Status={Status}, Rows={RowCount}, Duration={DurationMs}ms",
                command.ApiName, success ? "SUCCESS" : "FAILURE", rowCount, duration.TotalMilliseconds);

            return new ImportMarketDataResult(
                success: success,
                apiName: command.ApiName,
                rowCount: rowCount,
                checksum: checksum,
                isDuplicate: false,
                errorMessage: errorMessage);
        }
        catch (Exception ex)
        {
            // Reached for database failures, cancellation and unknown sources; a failure row with
            // zero rows and an empty checksum is attempted, and the original exception is still
            // rethrown.
            _logger.LogError(ex, "Market data import failed: API={ApiName}", command.ApiName);

            // Log failure to observability
            try
            {
                await LogImportResultAsync(
                    command,
                    "FAILURE",
                    0,
                    "",
                    ex.Message,
                    cancellationToken);
            }
            catch (Exception logEx)
            {
                // A failure while recording the failure is only logged, so the rethrow below
                // surfaces the original exception; for an unknown source GetTableName throws again
                // and ends here.
                _logger.LogError(logEx, "Failed to log import failure");
            }

            throw;
        }
    }

    private async Task<(bool Success, int RowCount, string? ErrorMessage)> ImportKrxDataAsync(
        ImportMarketDataCommand command,
        CancellationToken cancellationToken)
    {
        // A missing service is reported as a failed import rather than an exception, so a FAILURE
        // row is still written.
        if (_krxService == null)
        {
            return (false, 0, "KRX service not configured");
        }

        try
        {
            // Requests daily bars for one fixed code over a single day, with the import date as
            // both start and end; the row count is the number of bars returned.
            var bars = await _krxService.GetDailyOhlcvAsync("005930", command.ImportDate, command.ImportDate, cancellationToken);
            return (true, bars.Count, null);
        }
        catch (Exception ex)
        {
            return (false, 0, ex.Message);
        }
    }

    private async Task<(bool Success, int RowCount, string? ErrorMessage)> ImportOpenDartDataAsync(
        ImportMarketDataCommand command,
        CancellationToken cancellationToken)
    {
        if (_openDartService == null)
        {
            return (false, 0, "OpenDart service not configured");
        }

        try
        {
            // Disclosures are fetched for the month ending on the import date, and the row count
            // is the number of disclosures returned.
            var disclosures = await _openDartService.GetDisclosuresAsync(
                "005930",
                command.ImportDate.AddMonths(-1),
                command.ImportDate,
                cancellationToken);
            return (true, disclosures.Count, null);
        }
        catch (Exception ex)
        {
            return (false, 0, ex.Message);
        }
    }

    private async Task<(bool Success, int RowCount, string? ErrorMessage)> ImportKisDataAsync(
        ImportMarketDataCommand command,
        CancellationToken cancellationToken)
    {
        if (_kisService == null)
        {
            return (false, 0, "KIS service not configured");
        }

        try
        {
            // Orders are read for a fixed account name over the 30 days ending on the import date.
            var orders = await _kisService.GetTradingOrdersAsync(
                "test-account",
                command.ImportDate.AddDays(-30),
                command.ImportDate,
                cancellationToken);
            return (true, orders.Count, null);
        }
        catch (Exception ex)
        {
            return (false, 0, ex.Message);
        }
    }

    private async Task LogImportResultAsync(
        ImportMarketDataCommand command,
        string status,
        int rowCount,
        string checksum,
        string? errorMessage,
        CancellationToken cancellationToken)
    {
        using var conn = new NpgsqlConnection(_connectionString);
        await conn.OpenAsync(cancellationToken);

        var tableName = GetTableName(command.ApiName);
        // Every row is inserted at revision 1 with a new id; import_at holds the command's
        // ImportDate, which the duplicate check in HandleAsync matches together with
        // correlation_id.
        var sqlIns = $@"
                INSERT INTO {tableName}
                (id, import_at, row_count, checksum, status, error_message, published_at, correlation_id, revision)
                VALUES (@Id, @ImportAt, @RowCount, @Checksum, @Status, @ErrorMessage, @PublishedAt, @CorrelationId, 1)
            ";

        await conn.ExecuteAsync(
            sqlIns,
            new
            {
                Id = Guid.NewGuid(),
                ImportAt = command.ImportDate,
                RowCount = rowCount,
                Checksum = checksum,
                Status = status,
                ErrorMessage = errorMessage,
                PublishedAt = _clock.UtcNow.UtcDateTime,
                command.CorrelationId
            });
    }

    private static string GetTableName(string apiName) => apiName switch
    {
        "krx" => "market_data.krx_imports",
        "opendart" => "market_data.opendart_imports",
        "kis" => "market_data.kis_imports",
        _ => throw new InvalidOperationException($"Unknown API: {apiName}")
    };

    /// <summary>
    /// Hashes the text with SHA-256 and keeps the first 16 characters of the uppercase hex string,
    /// that is the first 8 bytes of the hash; HandleAsync passes text of the form
    /// source:date:rowcount, so the same source, date and count always give the same checksum.
    /// </summary>
    private static string ComputeChecksum(string data)
    {
        using (var sha256 = System.Security.Cryptography.SHA256.Create())
        {
            var bytes = System.Text.Encoding.UTF8.GetBytes(data);
            var hash = sha256.ComputeHash(bytes);
            return Convert.ToHexString(hash)[..16];
        }
    }
}

/// <summary>
/// Result of import market data operation
/// </summary>
public record ImportMarketDataResult(
    bool success,
    string apiName,
    int rowCount,
    string checksum,
    bool isDuplicate,
    string? errorMessage);
