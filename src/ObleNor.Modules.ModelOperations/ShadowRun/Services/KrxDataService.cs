using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using DataBackfiller;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;

namespace ObleNor.Modules.ModelOperations.ShadowRun.Services;

/// <summary>
/// KRX (Korea Exchange) market data service implementation.
/// Fetches OHLCV data from KRX OpenAPI with caching and resilience.
///
/// Endpoint: https://data.krx.co.kr/svc/sample/apis/idx/krx_dd_trd (OHLCV data)
///
/// Features:
///   - Environment-aware API key configuration (KRX_OPENAPI)
///   - Exponential backoff retry on 429/5xx (up to 3 attempts)
///   - Response caching (24h for OHLCV data)
///   - Comprehensive error logging
///   - Graceful fallback to stub data if key missing
/// </summary>
public sealed class KrxDataService : IKrxDataService
{
    private readonly HttpClient _httpClient;
    private readonly IMemoryCache _cache;
    private readonly ILogger<KrxDataService> _logger;

    private const int CacheDurationMinutes = 1440; // 24 hours
    private const int MaxRetries = 3;
    private const int InitialBackoffMs = 100;
    private const int MaxBackoffMs = 30000; // 30 seconds

    // KRX_OPENAPI_URL points the service at another host, such as a stand-in.
    private static readonly string KrxApiBaseUrl = Environment.GetEnvironmentVariable("KRX_OPENAPI_URL") ?? "https://data.krx.co.kr";
    private const string KrxApiEndpoint = "/svc/sample/apis/idx/krx_dd_trd";

    public KrxDataService(
        HttpClient httpClient,
        IMemoryCache cache,
        ILogger<KrxDataService> logger)
    {
        _httpClient = httpClient;
        _cache = cache;
        _logger = logger;
    }

    /// <summary>
    /// Fetch daily OHLCV for specified ticker and date range
    /// Uses KRX OpenAPI with caching (24h) and exponential backoff retry
    /// </summary>
    public async Task<IReadOnlyList<OhlcvBar>> GetDailyOhlcvAsync(
        string ticker,
        DateOnly startDate,
        DateOnly endDate,
        CancellationToken cancellationToken)
    {
        // Log operation
        LogFetchingOhlcv(_logger, ticker, startDate, endDate, null);

        // Cache key includes ticker and date range
        var cacheKey = $"krx:ohlcv:{ticker}:{startDate:yyyyMMdd}:{endDate:yyyyMMdd}";

        // Check cache first
        if (_cache.TryGetValue(cacheKey, out IReadOnlyList<OhlcvBar>? cached))
        {
            LogCacheHit(_logger, cacheKey, null);
            return cached!;
        }

        // Fetch with retry on transient failures
        IReadOnlyList<OhlcvBar> result = [];
        var attempt = 0;
        var backoffMs = InitialBackoffMs;

        while (attempt < MaxRetries)
        {
            try
            {
                // A single call covers the whole range, so a transient failure on any day restarts
                // every day's request on the next attempt.
                var jsonResponse = await FetchOhlcvFromApiAsync(ticker, startDate, endDate, cancellationToken);
                result = ParseOhlcvResponse(ticker, jsonResponse);
                break; // Success, exit retry loop
            }
            catch (HttpRequestException ex) when (IsTransientError(ex) && attempt < MaxRetries - 1)
            {
                attempt++;
                LogRetryError(_logger, $"OHLCV {ticker} (attempt {attempt})", ex);

                // Exponential backoff (x3 per attempt), capped at 30s
                await Task.Delay(backoffMs, cancellationToken);
                // Delays run 100 ms then 300 ms; with three attempts the 30 s cap is never
                // reached.
                backoffMs = Math.Min(backoffMs * 3, MaxBackoffMs);
            }
        }

        // Cache successful result for 24 hours
        var cacheOptions = new MemoryCacheEntryOptions
        {
            AbsoluteExpirationRelativeToNow = TimeSpan.FromMinutes(CacheDurationMinutes)
        };
        // Whatever result the loop produced is cached, including an empty list or the keyless stub
        // bars; a failed fetch throws before this and caches nothing.
        _cache.Set(cacheKey, result, cacheOptions);

        LogFetchedOhlcv(_logger, result.Count, ticker, null);
        return result;
    }

    /// <summary>
    /// Fetch KRX fee schedule for specified date range
    /// Note: Fee schedules rarely change, cache for 24h
    /// </summary>
    public async Task<IReadOnlyList<FeeScheduleEntry>> GetFeeScheduleAsync(
        DateOnly startDate,
        DateOnly endDate,
        CancellationToken cancellationToken)
    {
        // This key has no ticker because the schedule does not depend on one; every caller with
        // the same range shares the entry.
        var cacheKey = $"fees:{startDate:yyyyMMdd}:{endDate:yyyyMMdd}";

        if (_cache.TryGetValue(cacheKey, out IReadOnlyList<FeeScheduleEntry>? cached))
        {
            return cached!;
        }

        // Fee schedule typically static for KOSPI
        var feeSchedule = new List<FeeScheduleEntry>
        {
            new(startDate, 0.00015m, 0.0005m)
        };

        var cacheOptions = new MemoryCacheEntryOptions
        {
            AbsoluteExpirationRelativeToNow = TimeSpan.FromMinutes(CacheDurationMinutes)
        };
        // The cached value is a read-only wrapper, but the method returns the mutable list itself,
        // so a caller that casts and edits it changes the cached entry too.
        _cache.Set(cacheKey, (IReadOnlyList<FeeScheduleEntry>)feeSchedule.AsReadOnly(), cacheOptions);

        return feeSchedule;
    }

    // ===== PRIVATE HELPERS =====

    /// <summary>
    /// Fetch OHLCV data from KRX OpenAPI
    /// Uses KRX_OPENAPI environment variable for API key
    /// </summary>
    private async Task<string> FetchOhlcvFromApiAsync(
        string ticker,
        DateOnly startDate,
        DateOnly endDate,
        CancellationToken cancellationToken)
    {
        // Resolve API key from environment
        var apiKey = Environment.GetEnvironmentVariable("KRX_OPENAPI") ?? "";

        // With no key, the stub is built before any request, so the retry loop in the caller never
        // sees a transient error.
        if (string.IsNullOrEmpty(apiKey))
        {
            _logger.LogWarning("KRX_OPENAPI not set, using stub data");
            // Return stub for development (no key needed)
            await Task.Delay(InitialBackoffMs, cancellationToken);
            // Stub dates come from startDate and the following calendar day regardless of endDate
            // or weekends, so a one-day range still yields two bars.
            return $"[\n  {{\"BasDt\":\"{startDate:yyyyMMdd}\",\"Mkp\":100.00,\"Hipr\":105.00,\"Lopr\":99.50,\"Clpr\":103.50,\"Trqu\":1000000}},\n  {{\"BasDt\":\"{startDate.AddDays(1):yyyyMMdd}\",\"Mkp\":103.50,\"Hipr\":107.00,\"Lopr\":103.00,\"Clpr\":106.00,\"Trqu\":1100000}}\n]";
        }

        var results = new List<string>();

        // Fetch data for each trading day in range
        for (var date = startDate; date <= endDate; date = date.AddDays(1))
        {
            // The URL carries neither ticker nor date; the day is sent only in the body as baseDd.
            var url = $"{KrxApiBaseUrl}{KrxApiEndpoint}";

            try
            {
                // Build request with API key header
                var payload = new { baseDd = date.ToString("yyyyMMdd") };
                var content = new StringContent(
                    JsonSerializer.Serialize(payload),
                    Encoding.UTF8,
                    "application/json");

                using var request = new HttpRequestMessage(HttpMethod.Post, url);
                request.Headers.Add("AUTH_KEY", apiKey);
                request.Content = content;

                using var response = await _httpClient.SendAsync(request, cancellationToken);

                // Handle rate limit headers
                if (response.Headers.TryGetValues("X-RateLimit-Remaining", out var remaining) &&
                    int.TryParse(remaining.First(), out var remainingCount) &&
                    remainingCount < 10)
                {
                    _logger.LogWarning("KRX rate limit low: {Remaining} requests remaining", remainingCount);
                    await Task.Delay(5000, cancellationToken); // Delay if rate limit low
                }

                // A failing day fails the whole range with its status code, so the caller's retry
                // sees it and results are never partly real.
                response.EnsureSuccessStatusCode();

                var json = await response.Content.ReadAsStringAsync(cancellationToken);
                results.Add(json);
            }
            catch (HttpRequestException ex)
            {
                _logger.LogWarning(
                    ex,
                    "KRX API request failed for {Date}",
                    date);

                // A transport failure on any day is rethrown to the retry loop.
                throw;
            }
        }

        // Combine all responses into one array of the days' items
        return JsonSerializer.Serialize(results.SelectMany(ExtractPriceItems));
    }

    /// <summary>
    /// Extract price items from KRX response
    /// </summary>
    private List<PriceItem> ExtractPriceItems(string krxResponse)
    {
        try
        {
            var response = JsonSerializer.Deserialize<KrxPriceResponse>(krxResponse);
            return response?.Response?.Body?.Items ?? new List<PriceItem>();
        }
        catch
        {
            // Any malformed day body adds no items instead of failing the whole range.
            return new List<PriceItem>();
        }
    }

    /// <summary>
    /// Parse KRX OHLCV response and normalize to OhlcvBar records
    /// </summary>
    private List<OhlcvBar> ParseOhlcvResponse(string ticker, string jsonResponse)
    {
        var bars = new List<OhlcvBar>();
        try
        {
            using var doc = JsonDocument.Parse(jsonResponse);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Array)
            {
                _logger.LogWarning("Unexpected response format for {Ticker}: expected array", ticker);
                return bars;
            }
            foreach (var element in root.EnumerateArray())
            {
                try
                {
                    // Elements without BasDt are skipped silently, while other missing fields
                    // throw and are logged by the inner catch.
                    if (!element.TryGetProperty("BasDt", out var bassDtProp))
                        continue;
                    // ParseExact uses the current culture; a value not matching yyyyMMdd throws
                    // and drops only this element.
                    // A day's answer holds every instrument; only the asked one's items are kept.
                    if (element.TryGetProperty("IsuSrtCd", out var codeProp) && codeProp.GetString() != ticker)
                        continue;
                    var date = DateOnly.ParseExact(bassDtProp.GetString()!, "yyyyMMdd");
                    var bar = new OhlcvBar(
                        date,
                        ticker,
                        element.GetProperty("Mkp").GetDecimal(),      // Open
                        element.GetProperty("Hipr").GetDecimal(),     // High
                        element.GetProperty("Lopr").GetDecimal(),     // Low
                        element.GetProperty("Clpr").GetDecimal(),     // Close
                        element.GetProperty("Trqu").GetInt64());      // Volume
                    bars.Add(bar);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Failed to parse OHLCV element for {Ticker}", ticker);
                }
            }
        }
        catch (JsonException ex)
        {
            // Unparseable text yields an empty list rather than an exception, which the caller
            // then caches.
            _logger.LogWarning(ex, "Failed to deserialize OHLCV response for {Ticker}", ticker);
        }
        return bars;
    }

    /// <summary>
    /// Check if HTTP error is transient (429 rate limit, 5xx server error)
    /// </summary>
    private static bool IsTransientError(HttpRequestException ex)
    {
        // Only 408, 429, 503 and 504 or a TimeoutException inner cause count as transient; other
        // 5xx codes such as 500 or 502 are not retried.
        return ex.StatusCode is
            HttpStatusCode.TooManyRequests or
            HttpStatusCode.ServiceUnavailable or
            HttpStatusCode.GatewayTimeout or
            HttpStatusCode.RequestTimeout ||
            ex.InnerException is TimeoutException;
    }

    // ===== LOGGING DELEGATES =====
    private static readonly Action<ILogger, string, DateOnly, DateOnly, Exception?> LogFetchingOhlcv =
        LoggerMessage.Define<string, DateOnly, DateOnly>(
            LogLevel.Information,
            new EventId(1, nameof(LogFetchingOhlcv)),
            "Fetching OHLCV: {Ticker} ({Start:yyyy-MM-dd} to {End:yyyy-MM-dd})");

    private static readonly Action<ILogger, int, string, Exception?> LogFetchedOhlcv =
        LoggerMessage.Define<int, string>(
            LogLevel.Information,
            new EventId(2, nameof(LogFetchedOhlcv)),
            "Fetched {BarCount} OHLCV bars for {Ticker}");

    private static readonly Action<ILogger, string, Exception?> LogCacheHit =
        LoggerMessage.Define<string>(
            LogLevel.Debug,
            new EventId(3, nameof(LogCacheHit)),
            "Cache hit for {CacheKey}");

    private static readonly Action<ILogger, string, Exception?> LogRetryError =
        LoggerMessage.Define<string>(
            LogLevel.Warning,
            new EventId(4, nameof(LogRetryError)),
            "Retryable error: {ErrorMessage}");
}
