/*
 * Exposes three HTTP endpoints over sell decisions: one hands creation to the generation handler,
 * one lists stored decisions page by page, and one sells a decision through the trade submission
 * path and reports the resulting trade. Each request gets a fresh correlation id that travels with
 * the work it starts, and the roles set in each Configure decide who may call that route.
 */
using FastEndpoints;
using ObleNor.BuildingBlocks.Time;
using ObleNor.Modules.ModelOperations.TradeExecution;

namespace ObleNor.Modules.ModelOperations.SellDecision;

public class CreateSellDecisionEndpoint : Endpoint<CreateSellDecisionRequest, CreateSellDecisionResponse>
{
    private readonly IGenerateSellDecisionHandler _handler;

    public CreateSellDecisionEndpoint(IGenerateSellDecisionHandler handler)
    {
        _handler = handler;
    }

    public override void Configure()
    {
        Post("/sell-decisions");
        Roles("Maker");
    }

    public override async Task HandleAsync(CreateSellDecisionRequest req, CancellationToken ct)
    {
        // The caller's name-identifier claim becomes the creator; with no user or no such claim
        // the decision is recorded as "anonymous".
        var createdBy = HttpContext.User?.FindFirst(System.Security.Claims.ClaimTypes.NameIdentifier)?.Value ?? "anonymous";
        var correlationId = Guid.NewGuid();

        var response = await _handler.HandleAsync(req, correlationId, createdBy, ct);
        // 202 Accepted is returned with whatever response the handler built.
        await Send.ResponseAsync(response, 202, ct);
    }
}

public class ListSellDecisionsEndpoint : EndpointWithoutRequest<ListSellDecisionsResponse>
{
    private readonly ISellDecisionSql _sql;

    public ListSellDecisionsEndpoint(ISellDecisionSql sql)
    {
        _sql = sql;
    }

    public override void Configure()
    {
        Get("/sell-decisions");
        Roles("Quant", "Maker", "Checker");
    }

    public override async Task HandleAsync(CancellationToken ct)
    {
        // All four query values are optional; without limit and offset the page starts at offset 0
        // with a limit of 50.
        var status = Query<string>("status", false);
        var modelId = Query<Guid?>("modelId", false);
        var limit = Query<int?>("limit", false) ?? 50;
        var offset = Query<int?>("offset", false) ?? 0;

        var connectionString = Environment.GetEnvironmentVariable("OBLENOR_POSTGRES");
        using var conn = new Npgsql.NpgsqlConnection(connectionString);
        await conn.OpenAsync(ct);

        List<SellDecisionEntity> decisions = new();
        
        // A status filter wins over modelId when both are given; with neither, no query runs and
        // the response carries an empty list.
        if (!string.IsNullOrEmpty(status))
        {
            decisions = await _sql.GetDecisionsByStatusAsync(status, limit, offset, conn);
        }
        else if (modelId.HasValue)
        {
            decisions = await _sql.GetDecisionsByModelIdAsync(modelId.Value, limit, offset, conn);
        }

        var dtos = decisions.Select(d => new SellDecisionDto
        {
            DecisionId = d.Id,
            ModelId = d.ModelId,
            Status = d.Status,
            PboScore = d.PboScore,
            DsrMetric = d.DsrMetric,
            SellPriority = d.SellPriority,
            TargetQuantity = d.TargetQuantity,
            TargetPrice = d.TargetPrice,
            ApprovalId = d.ApprovalId,
            ExecutionId = d.ExecutionId,
            CreatedAt = d.CreatedAt,
            CorrelationId = d.CorrelationId
        }).ToList();

        var response = new ListSellDecisionsResponse
        {
            Decisions = dtos,
            Total = dtos.Count,
            Limit = limit,
            Offset = offset
        };

        await Send.ResponseAsync(response, 200, ct);
    }
}

public class ExecuteSellDecisionEndpoint : Endpoint<ExecuteSellDecisionRequest, ExecuteSellDecisionResponse>
{
    private readonly SubmitTradeHandler _submitTrade;
    private readonly ITradeSql _trades;
    private readonly IClock _clock;

    public ExecuteSellDecisionEndpoint(SubmitTradeHandler submitTrade, ITradeSql trades, IClock clock)
    {
        _submitTrade = submitTrade;
        _trades = trades;
        _clock = clock;
    }

    public override void Configure()
    {
        Post("/sell-decisions/{id}/execute");
        Roles("Maker", "Checker");
    }

    public override async Task HandleAsync(ExecuteSellDecisionRequest req, CancellationToken ct)
    {
        // The decision id comes from the route and is required; the same id goes into the trade
        // command as SellDecisionId.
        var decisionId = Route<Guid>("id", true);
        var correlationId = Guid.NewGuid();

        // The decision is sold through the trade path, so the KIS hard-off refuses it exactly as
        // it refuses POST /trades, before any trade row is written.
        var tradeId = await _submitTrade.HandleAsync(new SubmitTradeCommand
        {
            SellDecisionId = decisionId,
            Quantity = req.Quantity,
            LimitPrice = req.ExecutionPrice,
            CorrelationId = correlationId
        }, ct);
        // The trade is read back with the same correlation id so the response can show its status
        // and KIS order id; the null-forgiving access below assumes the row written by the submit
        // step is found.
        var trade = await _trades.GetTradeByIdAsync(tradeId, correlationId, ct);

        var response = new ExecuteSellDecisionResponse
        {
            DecisionId = decisionId,
            ExecutionId = tradeId,
            Status = trade!.Status.ToString(),
            KisOrderId = trade.KisOrderId,
            SubmittedAt = _clock.UtcNow.UtcDateTime,
            CorrelationId = correlationId
        };

        await Send.ResponseAsync(response, 202, ct);
    }
}
