/*
 * Fetches disclosure lists and quarterly financial rows per corporation, caching each result in
 * IMemoryCache for 24 hours under prefixed keys. GetDisclosuresAsync tries the cache, then calls
 * FetchDisclosuresFromApiAsync for raw JSON and ParseDisclosureResponse for items. It retries
 * transient HTTP failures with jittered exponential backoff and rethrows anything else.
 * GetQuarterlyFinancialsAsync makes no HTTP call and caches one fixed row. The static
 * LoggerMessage delegates are built once and shared by every instance.
 */
using System.Net;
using System.Text.Json;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;

namespace ObleNor.Modules.ModelOperations.ShadowRun.Services;

/// <summary>Service to fetch Korean market data from OpenDart API with retry logic and caching.</summary>
public sealed class OpenDartDataService : IOpenDartDataService
{
    private readonly HttpClient _httpClient;
    private readonly IMemoryCache _cache;
    private readonly ILogger<OpenDartDataService> _logger;

    /// <summary>
    /// Both public methods use this absolute TTL, so an entry expires 24 hours after it is set,
    /// however often it is read.
    /// </summary>
    private const int CacheDurationMinutes = 1440; // 24 hours
    private const int MaxRetries = 3;
    private const int InitialBackoffMs = 200;
    /// <summary>
    /// Caps the doubled backoff; with MaxRetries at 3 the largest computed wait is 400 ms, so the
    /// cap only matters if MaxRetries grows.
    /// </summary>
    private const int MaxBackoffMs = 60000;

    // OPENDART_API_URL points the service at another host, such as a stand-in.
    private static readonly string OpenDartApiBaseUrl = Environment.GetEnvironmentVariable("OPENDART_API_URL") ?? "https://opendart.fss.or.kr/api";

    public OpenDartDataService(
        HttpClient httpClient,
        IMemoryCache cache,
        ILogger<OpenDartDataService> logger)
    {
        _httpClient = httpClient;
        _cache = cache;
        _logger = logger;
    }

    public async Task<IReadOnlyList<DisclosureItem>> GetDisclosuresAsync(
        string corpCode,
        DateOnly startDate,
        DateOnly endDate,
        CancellationToken cancellationToken)
    {
        // The key holds both dates as yyyyMMdd, so the same corporation with a different range is
        // fetched and cached separately.
        var cacheKey = $"disclosure:{corpCode}:{startDate:yyyyMMdd}:{endDate:yyyyMMdd}";

        // Check cache first (24h TTL)
        if (_cache.TryGetValue<IReadOnlyList<DisclosureItem>>(cacheKey, out var cachedData))
        {
            LogCacheHit(_logger, cacheKey, null!);
            return cachedData;
        }

        LogFetchingDisclosure(_logger, corpCode, null!);

        var retryCount = 0;
        Exception? lastException = null;

        // MaxRetries counts attempts, not retries: at most three requests are made, and only
        // transient HttpRequestExceptions loop back.
        while (retryCount < MaxRetries)
        {
            try
            {
                // Sample data from a missing key returns normally and is cached for the full 24
                // hours like real data; a failed request throws and caches nothing.
                var response = await FetchDisclosuresFromApiAsync(corpCode, startDate, endDate, cancellationToken);
                var disclosures = ParseDisclosureResponse(response);

                // Cache the result for 24 hours
                var cacheOptions = new MemoryCacheEntryOptions
                {
                    AbsoluteExpirationRelativeToNow = TimeSpan.FromMinutes(CacheDurationMinutes)
                };

                // An empty list from a missing "list" property or unparsable JSON is cached here
                // too and is served until it expires.
                _cache.Set(cacheKey, (IReadOnlyList<DisclosureItem>)disclosures.AsReadOnly(), cacheOptions);

                LogFetchedDisclosure(_logger, disclosures.Count, corpCode, null!);
                return disclosures;
            }
            catch (HttpRequestException ex) when (IsTransientError(ex))
            {
                lastException = ex;
                // retryCount is incremented before the check, so the third transient failure skips
                // the delay and leaves the loop to throw.
                retryCount++;

                if (retryCount < MaxRetries)
                {
                    // Backoff doubles per retry: after the first failure 200 * 2^0 = 200 ms, after
                    // the second 200 * 2^1 = 400 ms.
                    var backoffMs = Math.Min(InitialBackoffMs * (int)Math.Pow(2, retryCount - 1), MaxBackoffMs);
                    // Jitter is up to a tenth of the backoff with an exclusive upper bound: 0 to
                    // 19 ms on 200, so the first wait is 200 to 219 ms.
                    var jitter = Random.Shared.Next(0, backoffMs / 10);
                    var delay = backoffMs + jitter;

                    LogRetryError(_logger, ex.Message, ex);
                    // Cancellation during the wait throws out of the method instead of starting
                    // another attempt.
                    await Task.Delay(delay, cancellationToken);
                }
            }
            catch (Exception ex)
            {
                // Any other exception, including an HTTP error with a non-transient status, ends
                // the call on the first attempt.
                _logger.LogError(ex, "Failed to fetch disclosures from OpenDart");
                throw;
            }
        }

        // Reached only after three transient failures; the last HttpRequestException becomes the
        // inner exception.
        throw new InvalidOperationException(
            $"Failed to fetch disclosures for {corpCode} after {MaxRetries} retries",
            lastException);
    }

    public async Task<IReadOnlyList<FinancialDataItem>> GetQuarterlyFinancialsAsync(
        string corpCode,
        int year,
        CancellationToken cancellationToken)
    {
        var cacheKey = $"financials:{corpCode}:{year}";

        // Check cache first
        if (_cache.TryGetValue<IReadOnlyList<FinancialDataItem>>(cacheKey, out var cachedData))
        {
            LogCacheHit(_logger, cacheKey, null!);
            return cachedData;
        }

        // Stub data; no API call is made here
        var financials = new List<FinancialDataItem>
        {
            new(
                corpCode: corpCode,
                quarter: "Q4",
                year: year,
                revenue: 1000000m,
                netIncome: 100000m,
                operatingCashFlow: 120000m,
                asOfDate: new DateOnly(year, 12, 31))
        };

        // Cache the result
        var cacheOptions = new MemoryCacheEntryOptions
        {
            AbsoluteExpirationRelativeToNow = TimeSpan.FromMinutes(CacheDurationMinutes)
        };

        // Nothing reaches the cache for a year outside 1 to 9999, since new DateOnly(year, 12, 31)
        // throws ArgumentOutOfRangeException first.
        _cache.Set(cacheKey, (IReadOnlyList<FinancialDataItem>)financials.AsReadOnly(), cacheOptions);

        return financials;
    }

    private async Task<string> FetchDisclosuresFromApiAsync(
        string corpCode,
        DateOnly startDate,
        DateOnly endDate,
        CancellationToken cancellationToken)
    {
        // A non-success status or HttpRequestException is thrown to the transient-retry path in
        // GetDisclosuresAsync; only a missing key gives sample JSON.
        var apiKey = Environment.GetEnvironmentVariable("OPENDART_API") ?? "";

        // The key is read from the environment on every call, unlike the base URL, which is fixed
        // when the type is first initialized.
        if (string.IsNullOrEmpty(apiKey))
        {
            _logger.LogWarning("OPENDART_API not set, using stub data");
            await Task.Delay(100, cancellationToken); // Simulate network delay
            // Returns JSON in the shape ParseDisclosureResponse reads: one item echoing corpCode
            // and startDate, with fixed name fields; endDate is not used.
            return $"{{\r\n  \"list\": [\r\n    {{\"corp_code\": \"{corpCode}\", \"corp_name\": \"Sample Corp\", \"report_nm\": \"분기보고서\", \"rcept_dt\": \"{startDate:yyyyMMdd}\"}}\r\n  ]\r\n}}";
        }

        try
        {
            var parameters = new Dictionary<string, string>
            {
                ["crtfc_key"] = apiKey,
                ["corp_code"] = corpCode,
                ["bgn_de"] = startDate.ToString("yyyyMMdd"),
                ["end_de"] = endDate.ToString("yyyyMMdd")
            };

            var uriBuilder = new UriBuilder($"{OpenDartApiBaseUrl}/list.json");
            // Keys and values are URL-encoded separately and joined with &, so an & or = inside
            // corpCode cannot split a parameter.
            var query = string.Join("&", parameters.Select(p =>
                System.Web.HttpUtility.UrlEncode(p.Key) + "=" +
                System.Web.HttpUtility.UrlEncode(p.Value)));
            uriBuilder.Query = query;

            using var response = await _httpClient.GetAsync(uriBuilder.Uri, cancellationToken);

            // Throws an HttpRequestException carrying StatusCode, which IsTransientError inspects
            // in the caller.
            response.EnsureSuccessStatusCode();

            return await response.Content.ReadAsStringAsync(cancellationToken);
        }
        catch (HttpRequestException ex)
        {
            _logger.LogWarning(ex, "OpenDart API request failed");
            throw;
        }
    }

    private List<DisclosureItem> ParseDisclosureResponse(string jsonResponse)
    {
        var disclosures = new List<DisclosureItem>();

        try
        {
            using var doc = JsonDocument.Parse(jsonResponse);
            var root = doc.RootElement;

            // Parse OpenDart response
            if (!root.TryGetProperty("list", out var listElement))
                return disclosures;

            foreach (var item in listElement.EnumerateArray())
            {
                try
                {
                    // GetProperty throws KeyNotFoundException when a field is absent and GetString
                    // throws on a non-string value; either way only this item is skipped.
                    var disclosure = new DisclosureItem(
                        corpCode: item.GetProperty("corp_code").GetString() ?? "",
                        corpName: item.GetProperty("corp_name").GetString() ?? "",
                        reportName: item.GetProperty("report_nm").GetString() ?? "",
                        receiptDate: item.GetProperty("rcept_dt").GetString() ?? ""
                    );

                    disclosures.Add(disclosure);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Failed to parse disclosure element");
                }
            }
        }
        catch (JsonException ex)
        {
            // Malformed JSON from JsonDocument.Parse lands here, so the caller gets whatever was
            // collected, which is an empty list.
            _logger.LogWarning(ex, "Failed to deserialize disclosure response");
        }

        return disclosures;
    }

    private static bool IsTransientError(HttpRequestException ex)
    {
        // Transient means HTTP 429, 503, 504 or 408, or an inner TimeoutException; any other case
        // is treated as permanent.
        return ex.StatusCode is HttpStatusCode.TooManyRequests or
            HttpStatusCode.ServiceUnavailable or
            HttpStatusCode.GatewayTimeout or
            HttpStatusCode.RequestTimeout ||
            ex.InnerException is TimeoutException;
    }

    // LoggerMessage delegates for structured logging
    private static readonly Action<ILogger, string, Exception?> LogFetchingDisclosure =
        LoggerMessage.Define<string>(LogLevel.Information, new EventId(10, nameof(LogFetchingDisclosure)),
            "Fetching OpenDart disclosures for {CorpCode}");

    /// <summary>
    /// Event ids 10 to 13 tell these messages apart; callers pass null! for the exception except
    /// LogRetryError, which gets the caught one.
    /// </summary>
    private static readonly Action<ILogger, int, string, Exception?> LogFetchedDisclosure =
        LoggerMessage.Define<int, string>(LogLevel.Information, new EventId(11, nameof(LogFetchedDisclosure)),
            "Fetched {ItemCount} disclosures for {CorpCode}");

    private static readonly Action<ILogger, string, Exception?> LogCacheHit =
        LoggerMessage.Define<string>(LogLevel.Debug, new EventId(12, nameof(LogCacheHit)),
            "Cache hit for {CacheKey}");

    private static readonly Action<ILogger, string, Exception?> LogRetryError =
        LoggerMessage.Define<string>(LogLevel.Warning, new EventId(13, nameof(LogRetryError)),
            "Retryable error: {ErrorMessage}");
}
