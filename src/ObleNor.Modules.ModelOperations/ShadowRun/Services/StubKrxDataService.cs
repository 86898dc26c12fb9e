using DataBackfiller;
using Microsoft.Extensions.Logging;

namespace ObleNor.Modules.ModelOperations.ShadowRun.Services;

/// <summary>
/// Stub KRX data service for development and testing.
/// ⚠️  WARNING: Returns EMPTY/NO DATA.
///     This should NEVER be used in production. It signals that real KRX data is unavailable.
/// </summary>
public sealed class StubKrxDataService : IKrxDataService
{
    /// <summary>
    /// This type holds no cache or client; every call only logs and returns an empty list.
    /// </summary>
    private readonly ILogger<StubKrxDataService> _logger;

    public StubKrxDataService(ILogger<StubKrxDataService> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Stub implementation: logs warning and returns empty data.
    /// Tells developers that KRX data service is not configured.
    /// </summary>
    public async Task<IReadOnlyList<OhlcvBar>> GetDailyOhlcvAsync(
        string ticker,
        DateOnly startDate,
        DateOnly endDate,
        CancellationToken cancellationToken)
    {
        _logger.LogWarning(
            "Using stub KRX data service - no real market data available. Ticker: {Ticker}, Period: {Start}..{End}",
            ticker,
            startDate,
            endDate);

        // Return empty—stub is intentionally non-functional to prevent use in production
        await Task.Delay(10, cancellationToken);
        // Callers receive zero bars rather than an exception, so they must treat an empty result
        // as no data available.
        return Array.Empty<OhlcvBar>().AsReadOnly();
    }

    /// <summary>
    /// Stub fee schedule: returns empty (not configured).
    /// </summary>
    public async Task<IReadOnlyList<FeeScheduleEntry>> GetFeeScheduleAsync(
        DateOnly startDate,
        DateOnly endDate,
        CancellationToken cancellationToken)
    {
        // Logged at warning on every call, so repeated calls produce one warning each.
        _logger.LogWarning(
            "Using stub KRX data service - no real fee schedule available. Period: {Start}..{End}",
            startDate,
            endDate);

        // Return empty—stub is intentionally non-functional
        await Task.Delay(10, cancellationToken);
        // An empty schedule means no fee rates at all for the period, not zero fees.
        return Array.Empty<FeeScheduleEntry>().AsReadOnly();
    }
}
