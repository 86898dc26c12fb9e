/*
 * Serves the daily reconciliation summary over HTTP to callers holding the Operations or
 * Administrator role. Each request reads the current UTC time, has the engine build a report for
 * that calendar day under a new correlation id, and returns the counts as a 200 response.
 */
using FastEndpoints;
using ObleNor.BuildingBlocks.Time;

namespace ObleNor.Modules.ModelOperations.PortfolioReconciliation;

/// <summary>
/// GET /reconciliation/report/daily - Generate daily reconciliation report.
/// </summary>
public class GetDailyReportEndpoint : EndpointWithoutRequest<ReconciliationReportDto>
{
    private readonly ReconciliationEngine _engine;
    private readonly IClock _clock;

    public GetDailyReportEndpoint(ReconciliationEngine engine, IClock clock)
    {
        _engine = engine ?? throw new ArgumentNullException(nameof(engine));
        _clock = clock ?? throw new ArgumentNullException(nameof(clock));
    }

    public override void Configure()
    {
        Get("/reconciliation/report/daily");
        Roles("Operations", "Administrator");
    }

    public override async Task HandleAsync(CancellationToken ct)
    {
        // The full UTC timestamp is passed, and the engine narrows it to the day for the log
        // query. At 14:30 UTC, logs from 00:00:00 to 23:59:59 that day are read, while ReportDate
        // keeps 14:30.
        var reportDate = _clock.UtcNow.UtcDateTime;
        var report = await _engine.GenerateDailyReportAsync(reportDate, Guid.NewGuid());

        // The report's CorrelationId is not copied, so clients never see it.
        var dto = new ReconciliationReportDto
        {
            ReportDate = report.ReportDate,
            TotalLogsProcessed = report.TotalLogsProcessed,
            TotalMismatches = report.TotalMismatches,
            MismatchesByHighSeverity = report.MismatchesByHighSeverity,
            MismatchesByMediumSeverity = report.MismatchesByMediumSeverity,
            MismatchPercentage = report.MismatchPercentage,
            GeneratedAt = report.GeneratedAt
        };

        await Send.OkAsync(dto, ct);
    }
}

/// <summary>
/// Response DTO for reconciliation report.
/// </summary>
public class ReconciliationReportDto
{
    public DateTime ReportDate { get; set; }
    public int TotalLogsProcessed { get; set; }
    public int TotalMismatches { get; set; }
    public int MismatchesByHighSeverity { get; set; }
    public int MismatchesByMediumSeverity { get; set; }
    public double MismatchPercentage { get; set; }
    public DateTime GeneratedAt { get; set; }
}
