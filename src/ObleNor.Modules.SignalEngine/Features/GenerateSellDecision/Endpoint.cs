using FastEndpoints;
using ObleNor.Modules.SignalEngine.Application;

namespace ObleNor.Modules.SignalEngine.Features.GenerateSellDecision;

/// <summary>
/// Asks for the sell decision of one position lot as of a time; the idempotency key makes a
/// repeated request answer the stored decision.
/// </summary>
public sealed record Request(
    Guid PositionLotId,
    DateTimeOffset AsOf,
    string IdempotencyKey,
    string? CorrelationId);

/// <summary>
/// Evaluates the sell-policy chain on the lot's newest approved context and stores the decision
/// once per idempotency key; a lot without an approved context answers 404.
/// </summary>
public sealed class Endpoint : Endpoint<Request, GeneratedSellDecision>
{
    private readonly ISellDecisionService _service;

    public Endpoint(ISellDecisionService service)
    {
        _service = service;
    }

    public override void Configure()
    {
        Post("/internal/v1/sell-decisions");
        Roles("Quant", "System");
        Tags("SignalEngine");
    }

    public override async Task HandleAsync(Request req, CancellationToken ct)
    {
        var decision = await _service.GenerateAsync(
            new GenerateSellDecisionCommand(req.PositionLotId, req.AsOf, req.IdempotencyKey, req.CorrelationId),
            ct);
        if (decision is null)
        {
            await Send.NotFoundAsync(ct);
            return;
        }

        await Send.OkAsync(decision, ct);
    }
}
