/*
 * Holds one trade's state as it moves from Pending through Submitted, Accepted, filled and
 * Confirmed to Reconciled, or to Errored. Create sets Revision to 1, and each Mark method changes
 * Status and adds one to Revision. The Mark methods do not check the current status, so callers
 * decide which transitions happen. KisResponse keeps the JSON text of the latest KIS response
 * passed in.
 */
using System.Text.Json;

namespace ObleNor.Modules.ModelOperations.TradeExecution;

public class Trade
{
    public Guid Id { get; set; }
    public Guid SellDecisionId { get; set; }
    public string KisOrderId { get; set; }
    public TradeStatus Status { get; set; }
    public int Quantity { get; set; }
    public int? ExecutedQuantity { get; set; }
    public decimal? UnitPrice { get; set; }
    public decimal? TotalAmount { get; set; }
    public decimal? Commission { get; set; }
    public decimal? NetProceeds { get; set; }
    public string ErrorMessage { get; set; }
    public string KisResponse { get; set; }
    public DateTime? ExecutionTimestamp { get; set; }
    public DateTime? SettlementTimestamp { get; set; }
    public DateTime PublishedAt { get; set; }
    public Guid CorrelationId { get; set; }
    /// <summary>
    /// Example: Create, MarkSubmitted, MarkAccepted and MarkFilled in turn leave Revision at 4.
    /// </summary>
    public int Revision { get; set; }

    public static Trade Create(Guid sellDecisionId, int quantity, Guid correlationId, DateTime now)
    {
        return new Trade
        {
            Id = Guid.NewGuid(),
            SellDecisionId = sellDecisionId,
            Status = TradeStatus.Pending,
            Quantity = quantity,
            PublishedAt = now,
            CorrelationId = correlationId,
            Revision = 1
        };
    }

    public void MarkSubmitted(string kisOrderId, JsonElement response)
    {
        Status = TradeStatus.Submitted;
        KisOrderId = kisOrderId;
        KisResponse = response.ToString();
        Revision++;
    }

    public void MarkAccepted(JsonElement response)
    {
        Status = TradeStatus.Accepted;
        KisResponse = response.ToString();
        Revision++;
    }

    public void MarkFilled(int executedQty, decimal unitPrice, JsonElement response, DateTime now)
    {
        ExecutedQuantity = executedQty;
        UnitPrice = unitPrice;
        // Example: with Quantity 100, executedQty 60 at 12.5 gives TotalAmount 750 and
        // PartiallyFilled; 100 or more executed gives FullyFilled.
        TotalAmount = executedQty * unitPrice;
        Status = executedQty >= Quantity ? TradeStatus.FullyFilled : TradeStatus.PartiallyFilled;
        ExecutionTimestamp = now;
        KisResponse = response.ToString();
        Revision++;
    }

    public void MarkConfirmed(DateTime now, decimal? commission = null)
    {
        Status = TradeStatus.Confirmed;
        if (commission.HasValue)
        {
            Commission = commission.Value;
            // A trade that was never filled counts TotalAmount as 0, so a commission of 5 gives
            // NetProceeds of -5. Without a commission, both fields keep their earlier values.
            NetProceeds = TotalAmount.GetValueOrDefault() - Commission.Value;
        }
        SettlementTimestamp = now;
        Revision++;
    }

    public void MarkReconciled()
    {
        Status = TradeStatus.Reconciled;
        Revision++;
    }

    public void MarkErrored(KisTradeExecutionException exception)
    {
        Status = TradeStatus.Errored;
        ErrorMessage = exception.Message;
        // Overwrites any earlier response, with null when the exception carries none.
        KisResponse = exception.KisResponse?.ToString();
        Revision++;
    }
}
