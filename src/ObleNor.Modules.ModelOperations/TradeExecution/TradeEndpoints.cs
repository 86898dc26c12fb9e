/*
 * Exposes POST /trades and GET /trades through FastEndpoints, both open to the Maker and Checker
 * roles. POST wraps the request in a SubmitTradeCommand with a new correlation id and passes it to
 * SubmitTradeHandler. It then reads the stored trade back through ITradeSql to report its status
 * with 202. GET applies at most one filter from the query string and maps each Trade to a
 * TradeDetailResponse. Each request makes its own correlation id and passes it to every ITradeSql
 * call.
 */
using ObleNor.Modules.ModelOperations.TradeExecution;
using FastEndpoints;
using Microsoft.Extensions.Logging;

namespace ObleNor.Modules.ModelOperations.TradeExecution;

// ── Request/Response DTOs ────────────────────────────────────────────────────

public class CreateTradeRequest
{
    public Guid SellDecisionId { get; set; }
    public int Quantity { get; set; }
    public decimal LimitPrice { get; set; }
}

public class CreateTradeResponse
{
    public Guid Id { get; set; }
    /// <summary>
    /// required forces callers to set Status when constructing the response.
    /// </summary>
    public required string Status { get; set; }
    public Guid SellDecisionId { get; set; }
    public int Quantity { get; set; }
}

public class TradeDetailResponse
{
    public Guid Id { get; set; }
    public required string Status { get; set; }
    public Guid SellDecisionId { get; set; }
    /// <summary>
    /// Nullable because a trade's KisOrderId stays unset until MarkSubmitted runs.
    /// </summary>
    public string? KisOrderId { get; set; }
    public int Quantity { get; set; }
    public int? ExecutedQuantity { get; set; }
    public decimal? UnitPrice { get; set; }
    public decimal? TotalAmount { get; set; }
    public decimal? Commission { get; set; }
    public decimal? NetProceeds { get; set; }
    public DateTime? ExecutionTimestamp { get; set; }
    public DateTime? SettlementTimestamp { get; set; }
}

public class ListTradesResponse
{
    /// <summary>
    /// Defaults to an empty list so a response with no matches serializes Items as an empty array.
    /// </summary>
    public IEnumerable<TradeDetailResponse> Items { get; set; } = new List<TradeDetailResponse>();
    public int Total { get; set; }
}

// ── Endpoints ────────────────────────────────────────────────────────────────

/// <summary>
/// POST /trades — Submit a new trade (sell at limit price).
/// </summary>
public class CreateTradeEndpoint(
    SubmitTradeHandler handler,
    ITradeSql sql,
    ILogger<CreateTradeEndpoint> logger) : Endpoint<CreateTradeRequest, CreateTradeResponse>
{
    private readonly SubmitTradeHandler _handler = handler;
    private readonly ITradeSql _sql = sql;
    private readonly ILogger<CreateTradeEndpoint> _logger = logger;

    public override void Configure()
    {
        Post("/trades");
        // A user in either role may call this endpoint.
        Roles("Maker", "Checker");
    }

    public override async Task HandleAsync(CreateTradeRequest req, CancellationToken ct)
    {
        // Generated per request rather than read from the client, and used for both the handler
        // call and the read-back.
        var correlationId = Guid.NewGuid();
        var command = new SubmitTradeCommand
        {
            SellDecisionId = req.SellDecisionId,
            Quantity = req.Quantity,
            LimitPrice = req.LimitPrice,
            CorrelationId = correlationId
        };

        var tradeId = await _handler.HandleAsync(command, ct);
        // Read back so the response reports the stored status; a null result shows as Unknown.
        var trade = await _sql.GetTradeByIdAsync(tradeId, correlationId, ct);

        await Send.ResponseAsync(
            new CreateTradeResponse
            {
                Id = tradeId,
                Status = trade?.Status.ToString() ?? "Unknown",
                SellDecisionId = req.SellDecisionId,
                Quantity = req.Quantity
            },
            202, // Accepted (async processing)
            ct);

        // Logged only after the 202 has been sent.
        _logger.LogInformation("Trade created: {TradeId}", tradeId);
    }
}

/// <summary>
/// GET /trades — List trades filtered by status or by sell decision.
/// </summary>
public class ListTradesEndpoint(ITradeSql sql, ILogger<ListTradesEndpoint> logger) : Endpoint<EmptyRequest, ListTradesResponse>
{
    private readonly ITradeSql _sql = sql;
    private readonly ILogger<ListTradesEndpoint> _logger = logger;

    public override void Configure()
    {
        Get("/trades");
        Roles("Maker", "Checker");
    }

    public override async Task HandleAsync(EmptyRequest req, CancellationToken ct)
    {
        var correlationId = Guid.NewGuid();
        // Both parameters are optional, and when status parses it wins and sellDecisionId is
        // ignored. If status is present but fails to parse, the sellDecisionId filter is tried
        // next. Enum.TryParse here is case-sensitive and also accepts numeric strings, so
        // submitted fails while Submitted or a number such as 2 succeeds.
        var statusFilter = Query<string>("status", false);
        var sellDecisionId = Query<string>("sellDecisionId", false);

        // With no filter, or only unparseable ones, the list stays empty and the response has
        // Total 0 rather than every trade.
        List<Trade> trades = [];

        if (!string.IsNullOrEmpty(statusFilter) && Enum.TryParse<TradeStatus>(statusFilter, out var status))
        {
            var result = await _sql.GetTradesByStatusAsync(status, correlationId, ct);
            trades = result.ToList();
        }
        else if (!string.IsNullOrEmpty(sellDecisionId) && Guid.TryParse(sellDecisionId, out var decisionId))
        {
            var result = await _sql.GetTradesByDecisionIdAsync(decisionId, correlationId, ct);
            trades = result.ToList();
        }

        // Total always equals the number of Items, since both come from the same list; no paging
        // is applied.
        var response = new ListTradesResponse
        {
            Total = trades.Count,
            Items = trades.Select(t => new TradeDetailResponse
            {
                Id = t.Id,
                Status = t.Status.ToString(),
                SellDecisionId = t.SellDecisionId,
                KisOrderId = t.KisOrderId,
                Quantity = t.Quantity,
                ExecutedQuantity = t.ExecutedQuantity,
                UnitPrice = t.UnitPrice,
                TotalAmount = t.TotalAmount,
                Commission = t.Commission,
                NetProceeds = t.NetProceeds,
                ExecutionTimestamp = t.ExecutionTimestamp,
                SettlementTimestamp = t.SettlementTimestamp
            })
        };

        await Send.ResponseAsync(response, 200, ct);
        _logger.LogInformation("Listed {TradeCount} trades", trades.Count);
    }
}
