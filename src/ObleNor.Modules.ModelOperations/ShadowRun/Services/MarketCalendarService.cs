using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;

namespace ObleNor.Modules.ModelOperations.ShadowRun.Services;

/// <summary>
/// KRX trading calendar service.
/// Caches the trading sessions (weekdays excluding known holidays) with 1-year expiration.
/// </summary>
public sealed class MarketCalendarService : IMarketCalendarService
{
    private readonly IMemoryCache _cache;
    private readonly ILogger<MarketCalendarService> _logger;
    private const string CacheKey = "krx:trading_sessions:full";
    private const int CacheDurationDays = 365;

    public MarketCalendarService(
        IMemoryCache cache,
        ILogger<MarketCalendarService> logger)
    {
        _cache = cache;
        _logger = logger;
    }

    /// <summary>
    /// Get trading sessions from cached calendar
    /// Filters to date range, excludes weekends and known holidays
    /// </summary>
    public async Task<IReadOnlyList<DateOnly>> GetTradingSessionsAsync(
        DateOnly startDate,
        DateOnly endDate,
        CancellationToken cancellationToken)
    {
        // This delay only makes the method asynchronous and lets cancellation be observed before
        // work starts.
        await Task.Delay(10, cancellationToken);

        // The cache holds the full calendar once; each call filters it, so ranges share one entry.
        var fullCalendar = GetOrLoadFullCalendar();
        // The result is ascending because the calendar is built day by day; a range with endDate
        // before startDate returns an empty list.
        var sessions = fullCalendar
            .Where(d => d >= startDate && d <= endDate)
            .ToList();

        return sessions.AsReadOnly();
    }

    /// <summary>
    /// Get or load full calendar from cache
    /// Generates traditional KRX calendar if not cached
    /// </summary>
    private IReadOnlyList<DateOnly> GetOrLoadFullCalendar()
    {
        // Check if full calendar is cached (1-year expiration)
        if (_cache.TryGetValue(CacheKey, out IReadOnlyList<DateOnly>? cached))
        {
            return cached!;
        }

        // Generate traditional KRX trading calendar
        var calendar = GenerateTraditionalCalendar();

        // Cache with 1-year absolute expiration
        var options = new MemoryCacheEntryOptions
        {
            AbsoluteExpirationRelativeToNow = TimeSpan.FromDays(CacheDurationDays)
        };
        // Two callers that miss at the same time may both generate and set the calendar; the
        // output is identical so the last write wins harmlessly.
        _cache.Set(CacheKey, calendar, options);

        LogLoaded(_logger, calendar.Count, null);
        return calendar;
    }

    /// <summary>
    /// Generate traditional KRX trading calendar (excludes weekends and known holidays)
    /// </summary>
    private IReadOnlyList<DateOnly> GenerateTraditionalCalendar()
    {
        var sessions = new List<DateOnly>();
        // Holidays are listed only for 2024 to 2026, so dates in 2020 to 2023 and 2027 exclude
        // weekends only.
        var knownHolidays = new HashSet<DateOnly>
        {
            // 2024 KRX Holidays
            new(2024, 1, 1),    // New Year's Day
            new(2024, 2, 9),    // Seollal (Lunar New Year)
            new(2024, 2, 10),   // Seollal
            new(2024, 2, 11),   // Seollal
            new(2024, 2, 12),   // Seollal
            new(2024, 3, 1),    // Independence Movement Day
            new(2024, 4, 10),   // Election Day
            new(2024, 5, 5),    // Children's Day
            new(2024, 5, 6),    // Buddha's Birthday
            new(2024, 5, 15),   // Election Day
            new(2024, 6, 6),    // Memorial Day
            new(2024, 8, 15),   // Liberation Day
            new(2024, 9, 16),   // Chuseok
            new(2024, 9, 17),   // Chuseok
            new(2024, 9, 18),   // Chuseok
            new(2024, 10, 3),   // National Foundation Day
            new(2024, 10, 9),   // Hangeul Day
            new(2024, 12, 25),  // Christmas Day

            // 2025 KRX Holidays
            new(2025, 1, 1),    // New Year's Day
            new(2025, 1, 28),   // Seollal
            new(2025, 1, 29),   // Seollal
            new(2025, 1, 30),   // Seollal
            new(2025, 3, 1),    // Independence Movement Day
            new(2025, 4, 11),   // Election Day
            new(2025, 5, 5),    // Children's Day
            new(2025, 5, 6),    // Buddha's Birthday
            new(2025, 5, 15),   // Election Day
            new(2025, 6, 6),    // Memorial Day
            new(2025, 8, 15),   // Liberation Day
            new(2025, 10, 5),   // Chuseok
            new(2025, 10, 6),   // Chuseok
            new(2025, 10, 7),   // Chuseok
            new(2025, 10, 8),   // Chuseok (substitute holiday)
            new(2025, 10, 3),   // National Foundation Day
            new(2025, 10, 9),   // Hangeul Day
            new(2025, 12, 25),  // Christmas Day

            // 2026 KRX Holidays
            new(2026, 1, 1),    // New Year's Day
            new(2026, 2, 16),   // Seollal
            new(2026, 2, 17),   // Seollal
            new(2026, 2, 18),   // Seollal
            new(2026, 3, 1),    // Independence Movement Day
            new(2026, 5, 5),    // Children's Day
            new(2026, 5, 15),   // Election Day
            new(2026, 6, 6),    // Memorial Day
            new(2026, 8, 15),   // Liberation Day
            new(2026, 9, 24),   // Chuseok
            new(2026, 9, 25),   // Chuseok
            new(2026, 9, 26),   // Chuseok
            new(2026, 10, 3),   // National Foundation Day
            new(2026, 10, 9),   // Hangeul Day
            new(2026, 12, 25),  // Christmas Day
        };

        // Generate sessions for 2020-2027 (8 years)
        var current = new DateOnly(2020, 1, 1);
        // Dates outside 2020 to 2027 are never sessions, so a range entirely outside yields an
        // empty list.
        var end = new DateOnly(2027, 12, 31);

        while (current <= end)
        {
            var dayOfWeek = current.DayOfWeek;
            var isWeekend = dayOfWeek == DayOfWeek.Saturday || dayOfWeek == DayOfWeek.Sunday;
            var isHoliday = knownHolidays.Contains(current);

            if (!isWeekend && !isHoliday)
            {
                // A holiday on a weekend is already excluded by isWeekend, so duplicates of that
                // kind change nothing.
                sessions.Add(current);
            }

            current = current.AddDays(1);
        }

        return sessions.AsReadOnly();
    }

    // ===== LOGGING DELEGATES =====
    private static readonly Action<ILogger, int, Exception?> LogLoaded =
        LoggerMessage.Define<int>(
            LogLevel.Information,
            new EventId(1, nameof(LogLoaded)),
            "Market calendar loaded: {SessionCount} trading sessions");
}
