namespace ObleNor.Modules.ModelOperations.PortfolioReconciliation;

/// <summary>
/// Repository interface for reconciliation data access.
/// Abstracts database operations for portfolio positions and reconciliation logs.
/// </summary>
public interface IReconciliationRepository
{
    /// <summary>
    /// Retrieve system's holding for a reconciliation position.
    /// </summary>
    Task<Holding?> GetHoldingAsync(Guid securityId);

    /// <summary>
    /// Retrieve system's holding for a reconciliation position within a transaction.
    /// </summary>
    Task<Holding?> GetHoldingAsync(Guid securityId, System.Data.IDbTransaction transaction);

    /// <summary>
    /// Upsert holding record (insert or update if exists).
    /// </summary>
    Task UpsertHoldingAsync(Holding holding);

    /// <summary>
    /// Upsert holding record within a transaction.
    /// </summary>
    Task UpsertHoldingAsync(Holding holding, System.Data.IDbTransaction transaction);

    /// <summary>
    /// Insert reconciliation log entry.
    /// </summary>
    Task InsertReconciliationLogAsync(ReconciliationLog log);

    /// <summary>
    /// Insert reconciliation log entry within a transaction.
    /// </summary>
    Task InsertReconciliationLogAsync(ReconciliationLog log, System.Data.IDbTransaction transaction);

    /// <summary>
    /// Query reconciliation logs for a date range.
    /// </summary>
    Task<List<ReconciliationLog>> GetReconciliationLogsAsync(DateTime startDate, DateTime endDate);

    /// <summary>
    /// Query open holdings (positions we currently hold).
    /// </summary>
    Task<List<Holding>> GetOpenHoldingsAsync();
}

/// <summary>
/// Mismatch type classification based on comparison criteria.
/// </summary>
public enum MismatchType
{
    /// <summary>System quantity vs. broker quantity variance.</summary>
    QuantityVariance,

    /// <summary>System average cost vs. broker average cost variance.</summary>
    PriceVariance,

    /// <summary>Settlement confirmation delayed.</summary>
    SettlementDelay,

    /// <summary>Settlement completed but not reconciled in system.</summary>
    SettlementUnconfirmed,

    /// <summary>Cost basis discrepancy.</summary>
    CostBasisMismatch
}

/// <summary>
/// Mismatch severity classification.
/// </summary>
public enum MismatchSeverity
{
    /// <summary>No operational impact.</summary>
    Low,

    /// <summary>Potential operational impact; requires monitoring.</summary>
    Medium,

    /// <summary>Critical: operations affected; immediate action required.</summary>
    High
}
