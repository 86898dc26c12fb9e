/*
 * Declares the data returned for a portfolio dashboard. It covers portfolio value and positions,
 * risk metrics, stress results, active alerts, a health score and text insights, stamped with a
 * snapshot date and a last-update time.
 */
using FastEndpoints;
using System.Text.Json;
using Npgsql;

namespace ObleNor.Host.Features.Portfolio;

// Response DTO: Portfolio Dashboard
public sealed class DashboardResponse
{
    public Guid PortfolioId { get; set; }
    public DateOnly SnapshotDate { get; set; }
    public PortfolioDto Portfolio { get; set; } = new();
    /// <summary>
    /// Starts from a zero-valued six-argument instance, so the property is never null before it is
    /// filled.
    /// </summary>
    public RiskMetricsDto RiskMetrics { get; set; } = new(0, 0, 0, 0, 0, 0);
    public List<StressResultDto> StressResults { get; set; } = new();
    public List<DashboardAlertDto> ActiveAlerts { get; set; } = new();
    public int HealthScore { get; set; }
    public List<string> RiskInsights { get; set; } = new();
    public DateTime LastUpdate { get; set; }
}

public sealed class PortfolioDto
{
    public decimal TotalValue { get; set; }
    public List<PositionSummaryDto> Positions { get; set; } = new();
}

public sealed class PositionSummaryDto
{
    public string Symbol { get; set; } = "";
    public decimal Quantity { get; set; }
    public decimal MarketPrice { get; set; }
    public decimal MarketValue { get; set; }
    public decimal WeightPercent { get; set; }
}
