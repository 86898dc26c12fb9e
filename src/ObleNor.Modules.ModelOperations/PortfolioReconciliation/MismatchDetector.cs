namespace ObleNor.Modules.ModelOperations.PortfolioReconciliation;

/// <summary>
/// Detects mismatches between approved and executed trades.
/// Identifies quantity variance, price variance, and settlement timing issues.
/// </summary>
public class MismatchDetector
{
    /// <summary>
    /// Quantity variance threshold: 0.1% (0.001).
    /// </summary>
    private static readonly decimal QuantityVarianceThreshold = 0.001m;

    /// <summary>
    /// Price variance threshold: 2% (0.02).
    /// </summary>
    private static readonly decimal PriceVarianceThreshold = 0.02m;

    /// <summary>
    /// Settlement delay threshold: 2 days past expected date.
    /// </summary>
    private const int SettlementDelayThresholdDays = 2;

    /// <summary>
    /// Unconfirmed settlement threshold: 3 days past expected date.
    /// </summary>
    private const int UnconfirmedSettlementThresholdDays = 3;

    /// <summary>
    /// Detects all mismatches for a trade.
    /// </summary>
    public List<Mismatch> DetectMismatches(
        int approvedQuantity,
        int executedQuantity,
        decimal approvedPrice,
        decimal executedPrice,
        DateTime tradeDate,
        DateTime expectedSettlementDate,
        DateTime? actualSettlementDate,
        decimal ledgerCostBasis,
        decimal calculatedCostBasis,
        DateTime now)
    {
        // Checks run in a fixed order, and that order sets the list and summary order. The list is
        // empty, never null, when nothing is found.
        var mismatches = new List<Mismatch>();

        // Detect quantity variance
        var qtyMismatch = DetectQuantityVariance(approvedQuantity, executedQuantity);
        if (qtyMismatch != null) mismatches.Add(qtyMismatch);

        // Detect price variance
        var priceMismatch = DetectPriceVariance(approvedPrice, executedPrice);
        if (priceMismatch != null) mismatches.Add(priceMismatch);

        // Detect settlement timing issues
        var settlementMismatch = DetectSettlementTiming(expectedSettlementDate, actualSettlementDate, now);
        if (settlementMismatch != null) mismatches.Add(settlementMismatch);

        // Detect cost basis mismatch
        var costBasisMismatch = DetectCostBasisMismatch(ledgerCostBasis, calculatedCostBasis);
        if (costBasisMismatch != null) mismatches.Add(costBasisMismatch);

        return mismatches;
    }

    /// <summary>
    /// Detects quantity variance beyond 0.1% threshold.
    /// </summary>
    private Mismatch? DetectQuantityVariance(int approvedQuantity, int executedQuantity)
    {
        // A zero approval would divide by zero, so any executed quantity against it is never
        // flagged.
        if (approvedQuantity == 0) return null;

        // Cast before dividing so the ratio is decimal rather than integer division. Approved 1000
        // and executed 1002 gives 0.002 and is flagged; 1001 gives exactly 0.001 and passes,
        // because the test is strictly greater.
        var deltaPercent = Math.Abs((decimal)(executedQuantity - approvedQuantity) / approvedQuantity);

        if (deltaPercent > QuantityVarianceThreshold)
        {
            return new Mismatch
            {
                Type = MismatchType.QuantityVariance,
                Severity = MismatchSeverity.High,
                Description = $"Quantity variance: approved {approvedQuantity}, executed {executedQuantity} ({deltaPercent:P2})",
                ApprovedValue = approvedQuantity,
                ExecutedValue = executedQuantity
            };
        }

        return null;
    }

    /// <summary>
    /// Detects price variance beyond 2% threshold.
    /// </summary>
    private Mismatch? DetectPriceVariance(decimal approvedPrice, decimal executedPrice)
    {
        // A zero approved price would divide by zero, so no price variance is reported for it.
        if (approvedPrice == 0) return null;

        // Approved 50.00 and executed 51.00 gives exactly 0.02 and passes; 51.01 is flagged.
        // Direction is ignored, so a better price is flagged too.
        var deltaPercent = Math.Abs((executedPrice - approvedPrice) / approvedPrice);

        if (deltaPercent > PriceVarianceThreshold)
        {
            return new Mismatch
            {
                Type = MismatchType.PriceVariance,
                Severity = MismatchSeverity.Medium,
                Description = $"Price variance: approved {approvedPrice:C}, executed {executedPrice:C} ({deltaPercent:P2})",
                ApprovedValue = (double)approvedPrice,
                ExecutedValue = (double)executedPrice
            };
        }

        return null;
    }

    /// <summary>
    /// Detects settlement timing issues (delayed or unconfirmed).
    /// </summary>
    private Mismatch? DetectSettlementTiming(
        DateTime expectedSettlementDate,
        DateTime? actualSettlementDate,
        DateTime now)
    {
        if (!actualSettlementDate.HasValue)
        {
            // Settlement confirmation pending - check if overdue
            var daysOverdue = (now - expectedSettlementDate).Days;

            // Whole days, strictly greater than 3, so at least 4 full days past the expected date.
            // Before that date the value is zero or negative.
            if (daysOverdue > UnconfirmedSettlementThresholdDays)
            {
                return new Mismatch
                {
                    Type = MismatchType.SettlementUnconfirmed,
                    Severity = MismatchSeverity.High,
                    Description = $"Settlement unconfirmed for {daysOverdue} days past expected date",
                    ExpectedValue = expectedSettlementDate,
                    ActualValue = null
                };
            }

            return null; // Still within threshold, not flagged yet
        }

        // TimeSpan.Days truncates to whole days, so 2 days 23 hours counts as 2 and is not
        // flagged. Early settlement is negative and never flagged.
        var delayDays = (actualSettlementDate.Value - expectedSettlementDate).Days;

        if (delayDays > SettlementDelayThresholdDays)
        {
            return new Mismatch
            {
                Type = MismatchType.SettlementDelay,
                Severity = MismatchSeverity.Low,
                Description = $"Settlement delayed {delayDays} days (expected {expectedSettlementDate:yyyy-MM-dd}, actual {actualSettlementDate:yyyy-MM-dd})",
                ExpectedValue = expectedSettlementDate,
                ActualValue = actualSettlementDate.Value
            };
        }

        return null;
    }

    /// <summary>
    /// Detects cost basis mismatch between ledger and calculated.
    /// </summary>
    private Mismatch? DetectCostBasisMismatch(decimal ledgerCostBasis, decimal calculatedCostBasis)
    {
        var delta = Math.Abs(ledgerCostBasis - calculatedCostBasis);

        // Tolerance: $0.01 due to rounding
        if (delta > 0.01m)
        {
            return new Mismatch
            {
                Type = MismatchType.CostBasisMismatch,
                Severity = MismatchSeverity.Medium,
                Description = $"Cost basis mismatch: ledger {ledgerCostBasis:C}, calculated {calculatedCostBasis:C} (delta: {delta:C})",
                ApprovedValue = (double)ledgerCostBasis,
                ExecutedValue = (double)calculatedCostBasis
            };
        }

        return null;
    }

    /// <summary>
    /// Determines if a mismatch requires escalation.
    /// Any high severity mismatch (quantity variance or unconfirmed settlement) requires it.
    /// </summary>
    public bool RequiresEscalation(List<Mismatch> mismatches)
    {
        // Only quantity variance and unconfirmed settlement produce High in this class.
        return mismatches.Exists(m => m.Severity == MismatchSeverity.High);
    }

    /// <summary>
    /// Formats mismatch summary for logging.
    /// </summary>
    public string FormatMismatchSummary(List<Mismatch> mismatches)
    {
        if (mismatches.Count == 0)
            return "No mismatches detected";

        var summary = $"Detected {mismatches.Count} mismatch(es):\n";
        foreach (var m in mismatches)
        {
            // Every line, including the last, ends with a newline.
            summary += $"  • [{m.Severity}] {m.Type}: {m.Description}\n";
        }

        return summary;
    }
}

/// <summary>
/// Represents a detected mismatch.
/// </summary>
public class Mismatch
{
    public MismatchType Type { get; set; }
    public MismatchSeverity Severity { get; set; }
    public string Description { get; set; } = string.Empty;
    /// <summary>
    /// For cost basis mismatches these carry the ledger and calculated values. Converting decimal
    /// to double can lose precision.
    /// </summary>
    public double? ApprovedValue { get; set; }
    public double? ExecutedValue { get; set; }
    /// <summary>
    /// Set only by settlement mismatches. ActualValue stays null while settlement is unconfirmed.
    /// </summary>
    public DateTime? ExpectedValue { get; set; }
    public DateTime? ActualValue { get; set; }
}
