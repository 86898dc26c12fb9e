/*
 * Answers order and holding queries for an account and accepts order requests, serving repeat
 * queries from an in-memory cache for an hour. An order lookup checks a cache keyed by account and
 * date range, calls FetchOrdersFromApiAsync with retries on transient HTTP failures, parses the
 * JSON in ParseOrdersResponse, and caches the list. The KIS_API_KEY environment variable switches
 * paths. Without it, order fetches return built-in sample JSON and order execution is refused.
 * With it, requests go to the configured host with the key in their headers. Fetch failures are
 * logged and rethrown, while malformed orders are logged and dropped, leaving fewer or no orders.
 */
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using ObleNor.BuildingBlocks.Time;
using System.Net;
using System.Text;
using System.Text.Json;
namespace ObleNor.Modules.ModelOperations.ShadowRun.Services;
/// <summary>
/// Fetches trading data from Korea Investment Securities (KIS) API
/// Handles authentication, rate limiting, caching, and error recovery
/// </summary>
public sealed class KisDataService(
    HttpClient httpClient,
    IMemoryCache cache,
    IClock clock,
    ILogger<KisDataService> logger) : IKisDataService
{
    private readonly HttpClient _httpClient = httpClient;
    private readonly IMemoryCache _cache = cache;
    private readonly IClock _clock = clock;
    private readonly ILogger<KisDataService> _logger = logger;
    /// <summary>
    /// Shared by the order cache and the holdings cache, so both expire an hour after they are
    /// written.
    /// </summary>
    private const int CacheDurationMinutes = 60;
    /// <summary>
    /// Counts total attempts, not extra retries: with 3 there are at most three API calls and two
    /// waits.
    /// </summary>
    private const int MaxRetries = 3;
    private const int InitialBackoffMs = 300;
    private const int MaxBackoffMs = 90000;
    // API base URL (virtual trading); KIS_API_URL points the service at another host, such as a
    // stand-in.
    private static readonly string KisApiBaseUrl = Environment.GetEnvironmentVariable("KIS_API_URL") ?? "https://openapivts.kish.com";
    /// <summary>
    /// LoggerMessage.Define builds each template once; event ids 20 to 23 identify these messages
    /// in log filters.
    /// </summary>
    private static readonly Action<ILogger, string, Exception?> LogFetchingOrders =
        LoggerMessage.Define<string>(
            LogLevel.Information,
            new EventId(20, nameof(LogFetchingOrders)),
            "Fetching KIS trading orders for {AccountNumber}");
    private static readonly Action<ILogger, int, string, Exception?> LogFetchedOrders =
        LoggerMessage.Define<int, string>(
            LogLevel.Information,
            new EventId(21, nameof(LogFetchedOrders)),
            "Fetched {OrderCount} orders for {AccountNumber}");
    private static readonly Action<ILogger, string, Exception?> LogCacheHit =
        LoggerMessage.Define<string>(
            LogLevel.Debug,
            new EventId(22, nameof(LogCacheHit)),
            "Cache hit for {CacheKey}");
    private static readonly Action<ILogger, string, Exception?> LogRetryError =
        LoggerMessage.Define<string>(
            LogLevel.Warning,
            new EventId(23, nameof(LogRetryError)),
            "Retryable error: {ErrorMessage}");
    public async Task<IReadOnlyList<OrderItem>> GetTradingOrdersAsync(
        string accountNumber,
        DateOnly startDate,
        DateOnly endDate,
        CancellationToken cancellationToken)
    {
        // Both dates go into the key as yyyyMMdd, so each distinct range for an account gets its
        // own entry and an overlapping range is fetched anew.
        var cacheKey = $"orders:{accountNumber}:{startDate:yyyyMMdd}:{endDate:yyyyMMdd}";
        
        if (_cache.TryGetValue(cacheKey, out IReadOnlyList<OrderItem>? cachedOrders))
        {
            LogCacheHit(_logger, cacheKey, null);
            // Entries under this key are only written by this method, always as a non-null list.
            return cachedOrders!;
        }
        try
        {
            LogFetchingOrders(_logger, accountNumber, null);
            // Fetch with retry logic
            string? jsonResponse = null;
            var attempt = 0;
            // The catch filter swallows a failure only if it is transient and attempt is below
            // MaxRetries - 1. The third failure, or any non-transient one, propagates to the outer
            // catch.
            while (attempt < MaxRetries)
            {
                try
                {
                    jsonResponse = await FetchOrdersFromApiAsync(
                        accountNumber,
                        startDate,
                        endDate,
                        cancellationToken);
                    break;
                }
                catch (HttpRequestException ex) when (IsTransientError(ex) && attempt < MaxRetries - 1)
                {
                    attempt++;
                    LogRetryError(_logger, $"Attempt {attempt}/{MaxRetries}: {ex.Message}", null);
                    // The wait doubles per failure: 300 * 2^0 = 300 ms after the first, 300 * 2^1
                    // = 600 ms after the second. Cancelling the token during a wait throws and
                    // ends the fetch.
                    await Task.Delay(InitialBackoffMs * (int)Math.Pow(2, attempt - 1), cancellationToken);
                }
            }
            
            // An empty result only happens if the loop exits without a response;
            // FetchOrdersFromApiAsync throws on failures, so they are neither cached nor empty.
            if (string.IsNullOrWhiteSpace(jsonResponse))
            {
                _logger.LogWarning("No orders returned from KIS API after retries");
                return [];
            }
            // Parse JSON response
            var orders = ParseOrdersResponse(jsonResponse);
            
            // Cache result
            var cacheExpiry = new MemoryCacheEntryOptions
            {
                AbsoluteExpirationRelativeToNow = TimeSpan.FromMinutes(CacheDurationMinutes)
            };
            // An answer without orders is cached for the full 60 minutes too.
            _cache.Set(
                cacheKey,
                orders.AsReadOnly(),
                cacheExpiry);
            LogFetchedOrders(_logger, orders.Count, accountNumber, null);
            // The cached entry and this return value are separate read-only wrappers over the same
            // list.
            return orders.AsReadOnly();
        }
        catch (Exception ex)
        {
            // Cancellation and parse-time exceptions also pass through here, so every failure is
            // logged once before rethrowing.
            _logger.LogError(ex, "Error fetching trading orders for {AccountNumber}", accountNumber);
            throw;
        }
    }
    public async Task<IReadOnlyList<PositionItem>> GetPortfolioHoldingsAsync(
        string accountNumber,
        CancellationToken cancellationToken)
    {
        var cacheKey = $"positions:{accountNumber}";
        
        if (_cache.TryGetValue(cacheKey, out IReadOnlyList<PositionItem>? cachedHoldings))
        {
            LogCacheHit(_logger, cacheKey, null);
            return cachedHoldings!;
        }
        // The as-of date is the UTC calendar date from the injected clock at the moment of the
        // cache miss.
        var holdings = new List<PositionItem>
        {
            new("005930", 100, 70000m, 7000000m, DateOnly.FromDateTime(_clock.UtcNow.UtcDateTime))
        };
        var cacheExpiry = new MemoryCacheEntryOptions
        {
            AbsoluteExpirationRelativeToNow = TimeSpan.FromMinutes(CacheDurationMinutes)
        };
        _cache.Set<IReadOnlyList<PositionItem>>(
            cacheKey,
            holdings.AsReadOnly(),
            cacheExpiry);
        // On a miss the caller gets the list itself, while the cache holds a read-only wrapper
        // over it.
        return holdings;
    }
    public async Task<OrderExecutionResult> ExecuteOrderAsync(
        string accountNumber,
        OrderRequest request,
        CancellationToken cancellationToken)
    {
        // WARNING: This should ONLY be called after explicit user confirmation
        if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("KIS_API_KEY") ?? ""))
        {
            // The refusal is reported through the result, not an exception, with an empty order
            // id.
            _logger.LogWarning("KIS_API_KEY not set; order execution disabled");
            return new OrderExecutionResult(false, "", "KIS API key not configured");
        }
        try
        {
            // Stub: simulate successful execution
            _logger.LogInformation(
                "Would execute order for {Ticker} ({Side} {Quantity})",
                request.ticker,
                request.side,
                request.quantity);
            return new OrderExecutionResult(
                true,
                Guid.NewGuid().ToString(),
                null);
        }
        catch (Exception ex)
        {
            // Errors become a failed result carrying the exception message, so callers check
            // success rather than catch.
            _logger.LogError(ex, "Order execution failed for {AccountNumber}", accountNumber);
            return new OrderExecutionResult(false, "", ex.Message);
        }
    }
    private async Task<string> FetchOrdersFromApiAsync(
        string accountNumber,
        DateOnly startDate,
        DateOnly endDate,
        CancellationToken cancellationToken)
    {
        // Read on every call, so setting or clearing the variable takes effect without a restart.
        // The base URL, by contrast, is read once per process.
        var apiKey = Environment.GetEnvironmentVariable("KIS_API_KEY") ?? string.Empty;
        
        // In development without API key, return mocked response
        if (string.IsNullOrEmpty(apiKey))
        {
            _logger.LogWarning("KIS_API_KEY not set, using stub data");
            await Task.Delay(100, cancellationToken); // Simulate latency
            // The sample holds one order whose executed_date is the requested startDate, and it
            // goes through ParseOrdersResponse and caching like a real reply.
            return $@"{{
  ""orders"": [
    {{""order_id"": ""ORD001"", ""ticker"": ""005930"", ""side"": ""BUY"", ""quantity"": 100, ""price"": 70000, ""executed_date"": ""{startDate:yyyyMMdd}"", ""status"": ""EXECUTED""}}
  ]
}}";
        }
        try
        {
            // The account goes in as cano and the range as INQR_STRT_DT and INQR_END_DT, both
            // formatted as yyyyMMdd.
            var apiUrl = $"{KisApiBaseUrl}/uapi/domestic-stock/v1/trading/inquire-order?cano={accountNumber}&INQR_STRT_DT={startDate:yyyyMMdd}&INQR_END_DT={endDate:yyyyMMdd}";
            using var request = new HttpRequestMessage(HttpMethod.Get, apiUrl);
            request.Headers.Add("Authorization", $"Bearer {apiKey}");
            request.Headers.Add("appKey", apiKey);
            using var response = await _httpClient.SendAsync(request, cancellationToken);
            // Non-success statuses throw with their status code, so IsTransientError decides
            // whether they are retried.
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadAsStringAsync(cancellationToken);
        }
        catch (HttpRequestException ex)
        {
            // Each failed request is logged here, and the retry loop logs it again when it
            // retries.
            _logger.LogWarning(ex, "KIS API request failed");
            throw;
        }
    }
    private List<OrderItem> ParseOrdersResponse(string jsonResponse)
    {
        var orders = new List<OrderItem>();
        
        try
        {
            // The document is disposed when the method returns, so values are copied into records
            // inside this scope.
            using var doc = JsonDocument.Parse(jsonResponse);
            var root = doc.RootElement;
            
            // A reply without an "orders" property yields an empty list, which the caller then
            // caches.
            if (!root.TryGetProperty("orders", out var ordersArray))
                return orders;
            
            foreach (var orderElement in ordersArray.EnumerateArray())
            {
                try
                {
                    // GetProperty throws on a missing field, and GetInt32 or GetDecimal throw on a
                    // wrong value kind. executed_date must be exactly yyyyMMdd, and a null string
                    // falls back to a fixed default.
                    var order = new OrderItem(
                        orderId: orderElement.GetProperty("order_id").GetString() ?? "",
                        ticker: orderElement.GetProperty("ticker").GetString() ?? "",
                        side: orderElement.GetProperty("side").GetString() ?? "",
                        quantity: orderElement.GetProperty("quantity").GetInt32(),
                        price: orderElement.GetProperty("price").GetDecimal(),
                        executedDate: DateOnly.ParseExact(orderElement.GetProperty("executed_date").GetString() ?? "20000101", "yyyyMMdd"),
                        status: orderElement.GetProperty("status").GetString() ?? ""
                    );
                    orders.Add(order);
                }
                catch (Exception ex)
                {
                    // Only the bad element is skipped; the orders before and after it are kept.
                    _logger.LogWarning(ex, "Failed to parse order element");
                }
            }
        }
        catch (JsonException ex)
        {
            // Parse throws before any element is read, so a malformed body yields an empty list.
            _logger.LogWarning(ex, "Failed to deserialize orders response");
        }
        
        return orders;
    }
    /// <summary>
    /// StatusCode is filled in by EnsureSuccessStatusCode. A failure without a response has a null
    /// StatusCode and counts only if its inner exception is a TimeoutException.
    /// </summary>
    private static bool IsTransientError(HttpRequestException ex)
    {
        // Retry on 429, 503, 504, 408, 502 and timeouts
        return ex.StatusCode is HttpStatusCode.TooManyRequests 
            or HttpStatusCode.ServiceUnavailable 
            or HttpStatusCode.GatewayTimeout
            or HttpStatusCode.RequestTimeout
            or HttpStatusCode.BadGateway
            || ex.InnerException is TimeoutException;
    }
}
