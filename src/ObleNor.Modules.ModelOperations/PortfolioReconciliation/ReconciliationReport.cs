namespace ObleNor.Modules.ModelOperations.PortfolioReconciliation;

/// <summary>
/// Daily reconciliation report summary.
/// </summary>
public class ReconciliationReport
{
    /// <summary>Report date (daily).</summary>
    public DateTime ReportDate { get; set; }

    /// <summary>Total reconciliation logs processed.</summary>
    public int TotalLogsProcessed { get; set; }

    /// <summary>Total mismatches detected.</summary>
    public int TotalMismatches { get; set; }

    /// <summary>Mismatches with high severity (quantity variance, unconfirmed settlement).</summary>
    public int MismatchesByHighSeverity { get; set; }

    /// <summary>Mismatches with medium severity (price variance, cost basis).</summary>
    public int MismatchesByMediumSeverity { get; set; }

    /// <summary>Percentage of mismatches (0-100).</summary>
    public double MismatchPercentage { get; set; }

    /// <summary>Report generation timestamp.</summary>
    public DateTime GeneratedAt { get; set; }

    /// <summary>Correlation ID for tracing.</summary>
    public Guid CorrelationId { get; set; }
}
