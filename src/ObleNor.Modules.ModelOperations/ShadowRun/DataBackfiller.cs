using Dapper;
using Microsoft.Extensions.Logging;

namespace ObleNor.Modules.ModelOperations.ShadowRun;

/// <summary>
/// Result of data backfill validation
/// </summary>
public sealed record DataBackfillValidationResult(
    bool IsValid = true,
    int TradingDaysProcessed = 0,
    List<string>? MissingTickers = null,
    List<string>? DataGaps = null)
{
    /// <summary>
    /// Null ticker or gap lists count as no issues; any entry, or IsValid false, sets this.
    /// </summary>
    public bool HasIssues => !IsValid || MissingTickers?.Any() == true || DataGaps?.Any() == true;
}

/// <summary>
/// Metrics specific to false exit re-entry detection
/// </summary>
public sealed record FalseExitMetrics(
    int FalseExitCount,
    int ReentryCount,
    int ReentrySuccessCount,
    decimal ReentrySuccessRate,
    int AverageDaysOutOfPosition);
