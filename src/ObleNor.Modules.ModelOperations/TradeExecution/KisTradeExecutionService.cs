/*
 * Sends limit orders, order-status queries, cancellations and settlement confirmations to the KIS
 * REST API, each through one Polly pipeline built in the constructor. Every public method first
 * calls KisTradingHardOff.EnsureDisabled, which always throws KisTradingDisabledException, so none
 * of them reaches the request code below it. Past that guard, each method builds an
 * HttpRequestMessage, sends it through the retry and circuit-breaker pipeline, and parses the body
 * as JSON. A non-success status becomes a KisTradeExecutionException whose classification comes
 * from ClassifyError or is fixed to Permanent.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Polly;

namespace ObleNor.Modules.ModelOperations.TradeExecution;

/// <summary>
/// KIS REST API client for trade submission and queries.
/// Implements resilience (retry, circuit breaker) and logging.
/// </summary>
public class KisTradeExecutionService : IKisTradeExecutionService
{
    /// <summary>
    /// Injected client; only SendAsync is used, and it always gets absolute URLs, so any
    /// BaseAddress set on the client is ignored.
    /// </summary>
    private readonly HttpClient _httpClient;
    /// <summary>
    /// Created once per instance in the constructor, so the circuit breaker's failure count and
    /// open state are shared by all four operations on this instance.
    /// </summary>
    private readonly IAsyncPolicy<HttpResponseMessage> _resilience;
    private readonly ILogger<KisTradeExecutionService> _logger;

    private const string KisApiBase = "https://openapi.kis.com/v1";
    /// <summary>
    /// Counts retries, not attempts: one request can be sent up to four times.
    /// </summary>
    private const int MaxRetries = 3;

    public KisTradeExecutionService(
        HttpClient httpClient,
        ILogger<KisTradeExecutionService> logger)
    {
        _httpClient = httpClient;
        _logger = logger;
        _resilience = BuildResiliencePolicy();
    }

    /// <summary>
    /// Submit market or limit order to KIS.
    /// Returns (kisOrderId, kisResponse).
    /// </summary>
    public async Task<(string kisOrderId, JsonElement kisResponse)> ExecuteTradeAsync(
        Guid tradeId,
        int quantity,
        decimal limitPrice,
        Guid correlationId,
        CancellationToken ct = default)
    {
        // HARD OFF - fail immediately with disabled exception
        KisTradingHardOff.EnsureDisabled();

        // Symbol, order type and time-in-force are fixed values, and only quantity and the limit
        // price come from the caller. The tradeId travels in a header, not the body, and default
        // serializer options keep these property names exactly as written.
        var payload = new
        {
            symbol = "US0100",
            orderType = "limit",
            quantity,
            price = limitPrice,
            timeInForce = "day"
        };

        var content = new StringContent(
            JsonSerializer.Serialize(payload),
            Encoding.UTF8,
            "application/json");

        var request = new HttpRequestMessage(HttpMethod.Post, $"{KisApiBase}/orders")
        {
            Content = content
        };

        request.Headers.Add("X-Trade-ID", tradeId.ToString());
        request.Headers.Add("X-Correlation-ID", correlationId.ToString());

        try
        {
            // When retries run out on a retryable status such as 503, Polly returns that last
            // response rather than throwing, so it still reaches the status check below. An open
            // circuit surfaces as Polly's BrokenCircuitException, which nothing here catches.
            var response = await _resilience.ExecuteAsync(async (CancellationToken ct) =>
            {
                return await _httpClient.SendAsync(request, ct);
            }, ct);

            var responseText = await response.Content.ReadAsStringAsync(ct);
            // Both success and error bodies must be JSON; a non-JSON or empty body makes Parse
            // throw JsonException before any classification happens.
            var responseJson = JsonDocument.Parse(responseText).RootElement;

            if (!response.IsSuccessStatusCode)
            {
                // Only this path and GetOrderStatusAsync classify by status and body; cancel and
                // settlement failures are always Permanent.
                var errorType = ClassifyError(response.StatusCode, responseJson);
                _logger.LogError(
                    "KIS trade submission failed: {TradeId} {StatusCode} {@Classification}",
                    tradeId,
                    response.StatusCode,
                    errorType);

                // Thrown inside the try but not matched by the timeout filter below, so it
                // propagates as is.
                throw new KisTradeExecutionException(
                    $"KIS API error: {response.StatusCode}",
                    errorType,
                    responseJson);
            }

            // GetProperty throws KeyNotFoundException if a success body lacks orderId.
            var kisOrderId = responseJson.GetProperty("orderId").GetString()!;

            _logger.LogInformation(
                "Trade submitted to KIS: {TradeId} -> {OrderId}",
                tradeId,
                kisOrderId);

            return (kisOrderId, responseJson);
        }
        catch (HttpRequestException ex) when (ex.InnerException is TimeoutException)
        {
            // Only an HttpRequestException wrapping a TimeoutException becomes Transient here, and
            // only after the retry policy has given up on it; any other HttpRequestException
            // propagates unchanged.
            _logger.LogWarning("KIS timeout for trade {TradeId}", tradeId);
            throw new KisTradeExecutionException(
                "KIS request timed out",
                ErrorClassification.Transient);
        }
    }

    /// <summary>
    /// Query order status from KIS.
    /// Returns (status, filledQuantity, filledPrice, response).
    /// </summary>
    public async Task<(string status, int filledQuantity, decimal filledPrice, JsonElement kisResponse)>
        GetOrderStatusAsync(
            string kisOrderId,
            Guid correlationId,
            CancellationToken ct = default)
    {
        // HARD OFF - fail immediately with disabled exception
        KisTradingHardOff.EnsureDisabled();

        // No body is sent: the order id in the path and the correlation header are all this query
        // carries.
        var request = new HttpRequestMessage(HttpMethod.Get, $"{KisApiBase}/orders/{kisOrderId}");
        request.Headers.Add("X-Correlation-ID", correlationId.ToString());

        var response = await _resilience.ExecuteAsync(async (CancellationToken ct) =>
        {
            return await _httpClient.SendAsync(request, ct);
        }, ct);

        var responseText = await response.Content.ReadAsStringAsync(ct);
        var responseJson = JsonDocument.Parse(responseText).RootElement;

        if (!response.IsSuccessStatusCode)
        {
            var errorType = ClassifyError(response.StatusCode, responseJson);
            throw new KisTradeExecutionException(
                $"Failed to get order status: {response.StatusCode}",
                errorType,
                responseJson);
        }

        // All three fields are required, and executedQuantity must be a JSON number that fits in
        // Int32. The value read from price is returned as the filled price.
        var status = responseJson.GetProperty("status").GetString()!;
        var executedQty = responseJson.GetProperty("executedQuantity").GetInt32();
        var price = responseJson.GetProperty("price").GetDecimal();

        _logger.LogInformation(
            "Order status: {OrderId} {Status} (filled: {ExecutedQty})",
            kisOrderId,
            status,
            executedQty);

        return (status, executedQty, price, responseJson);
    }

    /// <summary>
    /// Cancel open order at KIS.
    /// Returns (success, response).
    /// </summary>
    public async Task<(bool success, JsonElement kisResponse)> CancelOrderAsync(
        string kisOrderId,
        string reason,
        Guid correlationId,
        CancellationToken ct = default)
    {
        // HARD OFF - fail immediately with disabled exception
        KisTradingHardOff.EnsureDisabled();

        // The cancel reason is sent as a JSON body on the DELETE request.
        var payload = new { reason };
        var content = new StringContent(
            JsonSerializer.Serialize(payload),
            Encoding.UTF8,
            "application/json");

        var request = new HttpRequestMessage(HttpMethod.Delete, $"{KisApiBase}/orders/{kisOrderId}")
        {
            Content = content
        };

        request.Headers.Add("X-Correlation-ID", correlationId.ToString());

        var response = await _resilience.ExecuteAsync(async (CancellationToken ct) =>
        {
            return await _httpClient.SendAsync(request, ct);
        }, ct);

        var responseText = await response.Content.ReadAsStringAsync(ct);
        var responseJson = JsonDocument.Parse(responseText).RootElement;

        if (!response.IsSuccessStatusCode)
        {
            // Any failure is reported as Permanent without consulting ClassifyError, even a 503
            // that outlasted every retry.
            throw new KisTradeExecutionException(
                $"Failed to cancel order: {response.StatusCode}",
                ErrorClassification.Permanent,
                responseJson);
        }

        _logger.LogInformation("Order cancelled: {OrderId}", kisOrderId);

        // success is true whenever this method returns; a failed cancel is thrown rather than
        // returned as false.
        return (true, responseJson);
    }

    /// <summary>
    /// Confirm settlement (accounting) for filled trade.
    /// </summary>
    public async Task<(bool success, JsonElement kisResponse)> ConfirmSettlementAsync(
        string kisOrderId,
        Guid correlationId,
        CancellationToken ct = default)
    {
        // HARD OFF - fail immediately with disabled exception
        KisTradingHardOff.EnsureDisabled();

        var payload = new { confirmed = true };
        var content = new StringContent(
            JsonSerializer.Serialize(payload),
            Encoding.UTF8,
            "application/json");

        // PATCH to the order's settlement sub-resource with a body whose confirmed flag is true.
        var request = new HttpRequestMessage(
            HttpMethod.Patch,
            $"{KisApiBase}/orders/{kisOrderId}/settlement")
        {
            Content = content
        };

        request.Headers.Add("X-Correlation-ID", correlationId.ToString());

        var response = await _resilience.ExecuteAsync(async (CancellationToken ct) =>
        {
            return await _httpClient.SendAsync(request, ct);
        }, ct);

        var responseText = await response.Content.ReadAsStringAsync(ct);
        var responseJson = JsonDocument.Parse(responseText).RootElement;

        if (!response.IsSuccessStatusCode)
        {
            // As with cancel, every non-success status maps to Permanent.
            throw new KisTradeExecutionException(
                $"Failed to confirm settlement: {response.StatusCode}",
                ErrorClassification.Permanent,
                responseJson);
        }

        _logger.LogInformation("Settlement confirmed: {OrderId}", kisOrderId);

        return (true, responseJson);
    }

    // ── Helpers ──────────────────────────────────────────────────────────────

    private static ErrorClassification ClassifyError(HttpStatusCode statusCode, JsonElement response)
    {
        // The status code decides first: 408, 429 and 503 are Transient, and 400, 401 and 403 are
        // Permanent. Any other status, such as 500, 502 or 404, defers to the body's errorCode.
        // For example, 500 with errorCode RATE_LIMITED gives Transient, while 404 with no
        // errorCode gives Permanent.
        return statusCode switch
        {
            HttpStatusCode.RequestTimeout or
            HttpStatusCode.TooManyRequests or
            HttpStatusCode.ServiceUnavailable => ErrorClassification.Transient,

            HttpStatusCode.BadRequest or
            HttpStatusCode.Unauthorized or
            HttpStatusCode.Forbidden => ErrorClassification.Permanent,

            _ => GetErrorTypeFromResponse(response)
        };
    }

    /// <summary>
    /// Falls back to Permanent both for an unrecognised code and when errorCode is absent; a JSON
    /// null value reads as a null string and also lands on Permanent.
    /// </summary>
    private static ErrorClassification GetErrorTypeFromResponse(JsonElement response)
    {
        if (response.TryGetProperty("errorCode", out var errorCode))
        {
            return errorCode.GetString() switch
            {
                "INSUFFICIENT_LIQUIDITY" or "PARTIAL_FILL" => ErrorClassification.Liquidity,
                "RATE_LIMITED" or "TIMEOUT" => ErrorClassification.Transient,
                _ => ErrorClassification.Permanent
            };
        }

        return ErrorClassification.Permanent;
    }

    /// <summary>
    /// An instance method because the callbacks capture this to log through _logger.
    /// </summary>
    private IAsyncPolicy<HttpResponseMessage> BuildResiliencePolicy()
    {
        // Retry policy: 3 retries, exponential backoff (2s, 4s, 8s)
        var retryPolicy = Policy
            .Handle<HttpRequestException>()
            .Or<TimeoutException>()
            .OrResult<HttpResponseMessage>(r => (int)r.StatusCode >= 500 || r.StatusCode == HttpStatusCode.RequestTimeout || r.StatusCode == HttpStatusCode.TooManyRequests)
            .WaitAndRetryAsync(
                retryCount: MaxRetries,
                sleepDurationProvider: retryAttempt => TimeSpan.FromSeconds(Math.Pow(2, retryAttempt)),
                onRetry: (outcome, timespan, retryCount, context) =>
                {
                    // Any status of 500 or above, 408 or 429 is retried, as are
                    // HttpRequestException and TimeoutException. retryCount runs 1 to 3 and
                    // DelayMs logs 2000, 4000 then 8000, so up to 14 seconds pass before the last
                    // response or exception is handed back.
                    _logger.LogWarning(
                        "KIS request retry {RetryCount}/{MaxRetries} after {DelayMs}ms",
                        retryCount,
                        MaxRetries,
                        timespan.TotalMilliseconds);
                });

        // Circuit breaker: open after 5 consecutive failures, half-open after 30s
        var circuitBreakerPolicy = Policy
            .Handle<HttpRequestException>()
            .OrResult<HttpResponseMessage>(r => (int)r.StatusCode >= 500)
            .CircuitBreakerAsync(
                handledEventsAllowedBeforeBreaking: 5,
                durationOfBreak: TimeSpan.FromSeconds(30),
                onBreak: (outcome, timespan) =>
                {
                    // The breaker counts only HttpRequestException and statuses of 500 or above;
                    // 408, 429 and TimeoutException are retried but never trip it. Once open,
                    // calls fail immediately for 30 seconds.
                    _logger.LogError(
                        "KIS circuit breaker opened for {DurationSeconds}s",
                        timespan.TotalSeconds);
                },
                onReset: () =>
                {
                    // Logged when a trial call after the 30-second break succeeds and the breaker
                    // closes again.
                    _logger.LogInformation("KIS circuit breaker reset");
                });

        // Retry is the outer policy, so each attempt passes through the breaker and every retried
        // failure counts toward the five. For example, a request whose four attempts all get 503
        // leaves the count at four. The next request's first 503 then opens the circuit, and its
        // retry gets BrokenCircuitException, which the retry policy does not handle.
        return Policy.WrapAsync(retryPolicy, circuitBreakerPolicy);
    }
}
