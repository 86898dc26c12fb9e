/*
 * Lets users in the Operations or Administrator role run reconciliation for one trade on demand.
 * The posted body is copied field by field into a ReconcileTradeCommand, the handler applies it
 * inside a database transaction, and a 204 with no body is returned once it finishes. A failed
 * reconciliation surfaces as an exception from the handler, so no 204 is sent in that case.
 */
using FastEndpoints;

namespace ObleNor.Modules.ModelOperations.PortfolioReconciliation;

/// <summary>
/// POST /reconciliation/reconcile-trade - Manually trigger reconciliation for a trade.
/// </summary>
public class ReconcileTradeEndpoint : Endpoint<ReconcileTradeRequest>
{
    private readonly ReconcileTradeHandler _handler;

    public ReconcileTradeEndpoint(ReconcileTradeHandler handler)
    {
        _handler = handler ?? throw new ArgumentNullException(nameof(handler));
    }

    public override void Configure()
    {
        Post("/reconciliation/reconcile-trade");
        Roles("Operations", "Administrator");
    }

    public override async Task HandleAsync(ReconcileTradeRequest request, CancellationToken ct)
    {
        // No validation happens here. A zero ApprovedQuantity or ApprovedPrice skips that variance
        // check, a null ActualSettlementDate is treated as pending settlement, and a null
        // IdempotencyKey is replaced with a fresh Guid by the handler.
        var command = new ReconcileTradeCommand
        {
            TradeId = request.TradeId,
            SecurityId = request.SecurityId,
            ExecutedQuantity = request.ExecutedQuantity,
            ExecutedPrice = request.ExecutedPrice,
            ApprovedQuantity = request.ApprovedQuantity,
            ApprovedPrice = request.ApprovedPrice,
            TradeDate = request.TradeDate,
            ExpectedSettlementDate = request.ExpectedSettlementDate,
            ActualSettlementDate = request.ActualSettlementDate,
            CorrelationId = request.CorrelationId,
            IdempotencyKey = request.IdempotencyKey
        };

        await _handler.HandleAsync(command);

        await Send.NoContentAsync(ct);
    }
}

/// <summary>
/// Request model for ReconcileTradeEndpoint.
/// </summary>
public class ReconcileTradeRequest
{
    public Guid TradeId { get; set; }
    public Guid SecurityId { get; set; }
    public int ExecutedQuantity { get; set; }
    public decimal ExecutedPrice { get; set; }
    public int ApprovedQuantity { get; set; }
    public decimal ApprovedPrice { get; set; }
    public DateTime TradeDate { get; set; }
    public DateTime ExpectedSettlementDate { get; set; }
    public DateTime? ActualSettlementDate { get; set; }
    public Guid CorrelationId { get; set; }
    public string? IdempotencyKey { get; set; }
}
