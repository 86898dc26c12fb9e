namespace ObleNor.Modules.ModelOperations.PortfolioReconciliation;

/// <summary>
/// Core reconciliation engine that compares approved vs. executed trades.
/// Updates holdings, calculates costs, and records reconciliation logs.
/// </summary>
public class ReconciliationEngine
{
    private readonly CostBasisCalculator _costBasisCalc;
    private readonly MismatchDetector _mismatchDetector;
    private readonly IReconciliationRepository _repository;
    private readonly ObleNor.BuildingBlocks.Time.IClock _clock;

    public ReconciliationEngine(
        CostBasisCalculator costBasisCalc,
        MismatchDetector mismatchDetector,
        IReconciliationRepository repository,
        ObleNor.BuildingBlocks.Time.IClock clock)
    {
        _costBasisCalc = costBasisCalc ?? throw new ArgumentNullException(nameof(costBasisCalc));
        _mismatchDetector = mismatchDetector ?? throw new ArgumentNullException(nameof(mismatchDetector));
        _repository = repository ?? throw new ArgumentNullException(nameof(repository));
        _clock = clock ?? throw new ArgumentNullException(nameof(clock));
    }

    /// <summary>
    /// Reconciles a trade with holdings.
    /// Compares approved vs. executed, detects mismatches, updates holdings.
    /// </summary>
    /// <param name="tradeId">Trade record ID.</param>
    /// <param name="securityId">Security ID.</param>
    /// <param name="executedQuantity">Quantity executed.</param>
    /// <param name="executedPrice">Execution price.</param>
    /// <param name="approvedQuantity">Approved quantity.</param>
    /// <param name="approvedPrice">Approved price.</param>
    /// <param name="tradeDate">Trade execution date.</param>
    /// <param name="expectedSettlementDate">Expected settlement date (T+1/T+2).</param>
    /// <param name="actualSettlementDate">Actual settlement date (null if pending).</param>
    /// <param name="correlationId">Correlation ID for distributed tracing.</param>
    /// <param name="transaction">Optional DB transaction for atomicity.</param>
    /// <returns>Reconciliation result with updated holding and mismatches.</returns>
    public async Task<ReconciliationResult> ReconcileTradeAsync(
        Guid tradeId,
        Guid securityId,
        int executedQuantity,
        decimal executedPrice,
        int approvedQuantity,
        decimal approvedPrice,
        DateTime tradeDate,
        DateTime expectedSettlementDate,
        DateTime? actualSettlementDate,
        Guid correlationId,
        System.Data.IDbTransaction? transaction = null)
    {
        var result = new ReconciliationResult { CorrelationId = correlationId };
        var now = _clock.UtcNow.UtcDateTime;

        try
        {
            // ===== STEP 1: Get or Create Holding =====
            var holding = await _repository.GetHoldingAsync(securityId, transaction);
            if (holding == null)
            {
                holding = new Holding
                {
                    Id = Guid.NewGuid(),
                    SecurityId = securityId,
                    Quantity = 0,
                    WeightedAvgCost = 0,
                    TotalCostBasis = 0,
                    CorrelationId = correlationId
                };
            }

            var quantityBefore = holding.Quantity;
            var costBasisBefore = holding.TotalCostBasis;

            // ===== STEP 2: Update Holding (ADD or DEDUCT) =====
            if (executedQuantity > 0)
            {
                // BUY: Update weighted average cost
                var newAvgCost = _costBasisCalc.CalculateWeightedAverageCost(
                    holding.Quantity,
                    holding.TotalCostBasis,
                    executedQuantity,
                    executedPrice);

                holding.Quantity += executedQuantity;
                holding.WeightedAvgCost = newAvgCost;
                holding.TotalCostBasis = holding.Quantity * newAvgCost;
            }
            else
            {
                // SELL: Reduce quantity, recalculate cost basis
                var quantitySold = Math.Abs(executedQuantity);
                holding.Quantity -= quantitySold;
                holding.TotalCostBasis = holding.Quantity > 0
                    ? holding.Quantity * holding.WeightedAvgCost
                    : 0;
            }

            holding.UpdatedAt = now;
            holding.PublishedAt = now;

            // ===== STEP 3: Detect Mismatches =====
            // The ledger expects the basis before the trade plus the bought cost, or less the sold
            // quantity at the average cost.
            var ledgerCostBasis = costBasisBefore + executedQuantity * (executedQuantity > 0 ? executedPrice : holding.WeightedAvgCost);
            var mismatches = _mismatchDetector.DetectMismatches(
                approvedQuantity,
                executedQuantity,
                approvedPrice,
                executedPrice,
                tradeDate,
                expectedSettlementDate,
                actualSettlementDate,
                ledgerCostBasis,
                holding.TotalCostBasis,
                now);

            var mismatchDetected = mismatches.Count > 0;

            // ===== STEP 4: Persist Holding =====
            await _repository.UpsertHoldingAsync(holding, transaction);

            // ===== STEP 5: Log Reconciliation =====
            var log = new ReconciliationLog
            {
                Id = Guid.NewGuid(),
                TradeId = tradeId,
                HoldingId = holding.Id,
                QuantityBefore = quantityBefore,
                QuantityAfter = holding.Quantity,
                CostBasisDelta = holding.TotalCostBasis - costBasisBefore,
                UnrealizedGainLossDelta = 0,
                MismatchDetected = mismatchDetected,
                MismatchReason = mismatchDetected ? FormatMismatchReason(mismatches) : null,
                ReconciledAt = now,
                PublishedAt = now,
                CorrelationId = correlationId
            };

            await _repository.InsertReconciliationLogAsync(log, transaction);

            // ===== STEP 6: Return Result =====
            result.Success = true;
            result.Holding = holding;
            result.Mismatches = mismatches;
            result.MismatchDetected = mismatchDetected;

            return result;
        }
        catch (Exception ex)
        {
            result.Success = false;
            result.Error = ex.Message;
            return result;
        }
    }

    /// <summary>
    /// Generates daily reconciliation report.
    /// Counts mismatches, calculates percentages.
    /// </summary>
    public async Task<ReconciliationReport> GenerateDailyReportAsync(
        DateTime reportDate,
        Guid correlationId)
    {
        var logs = await _repository.GetReconciliationLogsAsync(
            reportDate.Date,
            reportDate.Date.AddDays(1).AddSeconds(-1));

        var report = new ReconciliationReport
        {
            ReportDate = reportDate,
            TotalLogsProcessed = logs.Count,
            CorrelationId = correlationId,
            GeneratedAt = _clock.UtcNow.UtcDateTime
        };

        foreach (var log in logs)
        {
            if (log.MismatchDetected)
            {
                if (log.MismatchReason?.Contains("HIGH", StringComparison.OrdinalIgnoreCase) == true)
                    report.MismatchesByHighSeverity++;
                else if (log.MismatchReason?.Contains("MEDIUM", StringComparison.OrdinalIgnoreCase) == true)
                    report.MismatchesByMediumSeverity++;
            }
        }

        report.TotalMismatches = report.MismatchesByHighSeverity + report.MismatchesByMediumSeverity;
        report.MismatchPercentage = report.TotalLogsProcessed > 0
            ? (double)report.TotalMismatches / report.TotalLogsProcessed * 100.0
            : 0.0;

        return report;
    }

    private string? FormatMismatchReason(List<Mismatch> mismatches)
    {
        return string.Join("; ", mismatches.ConvertAll(m => $"{m.Type}({m.Severity})"));
    }
}

/// <summary>
/// Result of a reconciliation operation.
/// </summary>
public class ReconciliationResult
{
    public bool Success { get; set; }
    public Holding? Holding { get; set; }
    public bool MismatchDetected { get; set; }
    public List<Mismatch> Mismatches { get; set; } = new();
    public string? Error { get; set; }
    public Guid CorrelationId { get; set; }
}
