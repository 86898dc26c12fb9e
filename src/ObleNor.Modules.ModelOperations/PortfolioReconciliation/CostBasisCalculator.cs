using Microsoft.Extensions.Logging;

namespace ObleNor.Modules.ModelOperations.PortfolioReconciliation;

/// <summary>
/// Calculates weighted-average cost basis for SELL reconciliation.
/// Implements FIFO and LIFO lot allocation.
/// </summary>
public class CostBasisCalculator
{
    /// <summary>
    /// Calculate weighted-average cost basis after a BUY transaction.
    /// Formula: (prev_cost_basis + (buy_qty * buy_price)) / (prev_qty + buy_qty)
    /// </summary>
    public decimal CalculateWeightedAverageCost(
        int previousQuantity,
        decimal previousCostBasis,
        int buyQuantity,
        decimal buyPrice)
    {
        // A combined quantity of zero (e.g. previous 0 and buy 0) returns 0 instead of dividing by
        // zero.
        if (previousQuantity + buyQuantity == 0)
            return 0m;

        // previousCostBasis is the total cost of the position, not a per-share price. For example,
        // 100 shares costing 1000 in total plus a buy of 50 at 12 gives (1000 + 600) / 150 =
        // 10.6667 per share.
        decimal totalCost = previousCostBasis + (buyQuantity * buyPrice);
        int totalQuantity = previousQuantity + buyQuantity;

        return totalCost / totalQuantity;
    }

    /// <summary>
    /// Calculate realized gain/loss from a SELL transaction.
    /// Formula: (sell_price - weighted_avg_cost) * quantity
    /// </summary>
    public decimal CalculateRealizedGainLoss(
        int sellQuantity,
        decimal sellPrice,
        decimal weightedAverageCost)
    {
        // A positive result is a gain and a negative one a loss. For example, selling 10 at 15
        // against an average cost of 10.6667 gives 43.333.
        return (sellPrice - weightedAverageCost) * sellQuantity;
    }

    /// <summary>
    /// Calculate unrealized gain/loss for remaining holdings.
    /// Formula: market_value - total_cost_basis
    /// </summary>
    public decimal CalculateUnrealizedGainLoss(
        decimal marketValue,
        decimal totalCostBasis)
    {
        return marketValue - totalCostBasis;
    }

    /// <summary>
    /// Calculate gain/loss per share (market price - cost basis).
    /// </summary>
    public decimal CalculateGainLossPerShare(
        decimal marketPrice,
        decimal weightedAverageCost)
    {
        return marketPrice - weightedAverageCost;
    }

    /// <summary>
    /// Allocate quantity to lots using FIFO ordering.
    /// Returns: allocation per lot with quantity and cost.
    /// </summary>
    public List<LotAllocation> AllocateLotsFifo(
        List<Lot> openLots,
        int quantityToSell)
    {
        var allocations = new List<LotAllocation>();
        int remaining = quantityToSell;

        // Sort by FIFO order (earliest purchased first)
        var sortedLots = openLots.OrderBy(l => l.FifoOrder).ToList();

        foreach (var lot in sortedLots)
        {
            // Stops once the request is covered, so no zero-quantity allocations are added for
            // later lots.
            if (remaining == 0)
                break;

            // The last lot used may be taken only in part. Lots are never modified here, so the
            // caller must reduce their quantities.
            int allocateQty = Math.Min(lot.Quantity, remaining);
            
            allocations.Add(new LotAllocation
            {
                LotId = lot.Id,
                Quantity = allocateQty,
                UnitCost = lot.UnitCost
            });

            remaining -= allocateQty;
        }

        // Throws instead of returning a partial allocation. Available is the total across all
        // lots, so 150 requested against lots of 100 and 30 reports 130.
        if (remaining > 0)
            throw new InvalidOperationException(
                $"Insufficient quantity. Requested: {quantityToSell}, Available: {quantityToSell - remaining}");

        return allocations;
    }

    /// <summary>
    /// Allocate quantity to lots using LIFO ordering.
    /// Returns: allocation per lot with quantity and cost.
    /// </summary>
    public List<LotAllocation> AllocateLotsLifo(
        List<Lot> openLots,
        int quantityToSell)
    {
        var allocations = new List<LotAllocation>();
        int remaining = quantityToSell;

        // Sort by LIFO order (latest purchased first)
        var sortedLots = openLots.OrderByDescending(l => l.FifoOrder).ToList();

        foreach (var lot in sortedLots)
        {
            if (remaining == 0)
                break;

            // Same rule as FIFO: the last lot may be partial and the lots are left unchanged.
            int allocateQty = Math.Min(lot.Quantity, remaining);

            allocations.Add(new LotAllocation
            {
                LotId = lot.Id,
                Quantity = allocateQty,
                UnitCost = lot.UnitCost
            });

            remaining -= allocateQty;
        }

        if (remaining > 0)
            throw new InvalidOperationException(
                $"Insufficient quantity. Requested: {quantityToSell}, Available: {quantityToSell - remaining}");

        return allocations;
    }

    /// <summary>
    /// Verify cost basis consistency within a tolerance.
    /// </summary>
    public bool VerifyCostBasis(decimal calculatedBasis, decimal expectedBasis, decimal tolerance = 0.01m)
    {
        // The bound is inclusive, so a difference of exactly the tolerance (0.01 by default) still
        // passes.
        return Math.Abs(calculatedBasis - expectedBasis) <= tolerance;
    }
}

/// <summary>
/// Represents a lot with purchase information for FIFO/LIFO allocation.
/// </summary>
public class Lot
{
    public Guid Id { get; set; }
    public Guid HoldingId { get; set; }
    public DateTime PurchaseDate { get; set; }
    public int Quantity { get; set; }
    public decimal UnitCost { get; set; }
    public decimal TotalCost { get; set; }
    /// <summary>
    /// Both allocators sort on this value, not on PurchaseDate, and ties keep the input list order.
    /// </summary>
    public int FifoOrder { get; set; }
    public string Status { get; set; } = "OPEN";
}

/// <summary>
/// Result of allocating a SELL quantity to lots.
/// </summary>
public class LotAllocation
{
    public Guid LotId { get; set; }
    public int Quantity { get; set; }
    public decimal UnitCost { get; set; }
    /// <summary>
    /// Both allocators leave this at zero.
    /// </summary>
    public decimal RealizedGainLoss { get; set; }
}
