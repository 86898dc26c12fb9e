/*
 * Builds a portfolio risk dashboard from one PostgreSQL connection. Positions are read first, then
 * the newest risk-metrics row, the latest completed result of each stress scenario, and the open
 * alerts. DashboardPolicy aggregates the positions, ranks the alerts, scores health and summarises
 * insights from those reads. A portfolio with no positions returns null before the other queries
 * run. One clock reading supplies both the snapshot date and the update time.
 */
using Dapper;
using Npgsql;
using ObleNor.BuildingBlocks.Time;
using ObleNor.Modules.ModelOperations.Domain;

namespace ObleNor.Host.Features.Portfolio;

// Service: Portfolio risk dashboard
public class DashboardService : IDashboardService
{
    private readonly NpgsqlDataSource _dataSource;
    private readonly IClock _clock;

    public DashboardService(NpgsqlDataSource dataSource, IClock clock)
    {
        _dataSource = dataSource;
        _clock = clock;
    }

    public async Task<DashboardResponse?> GetDashboardAsync(Guid portfolioId, CancellationToken ct)
    {
        // The same connection serves all four queries one after another and is disposed when the
        // method returns.
        await using var connection = await _dataSource.OpenConnectionAsync(ct);
        var positions = (await connection.QueryAsync<(string Symbol, decimal Quantity, decimal MarketPrice)>(
            "SELECT symbol, quantity, market_price FROM risk_management.portfolio_positions WHERE portfolio_id = @portfolioId ORDER BY symbol",
            new { portfolioId })).ToList();
        // Returning here matches the IDashboardService contract, which promises null for a
        // portfolio with no positions.
        if (positions.Count == 0)
            return null;

        // Market value is computed here as quantity times price; for example, 10 shares at 70,000
        // give 700,000. The weight starts at 0m, and the WeightPercent sent out is read from the
        // positions AggregatePortfolio returns.
        var portfolio = DashboardPolicy.AggregatePortfolio(positions
            .Select(p => new PortfolioPosition(p.Symbol, p.Quantity, p.MarketPrice, p.Quantity * p.MarketPrice, 0m))
            .ToList());

        // The latest metrics row; its volatility is stored as a fraction and shown as a percent.
        var latest = await connection.QueryFirstOrDefaultAsync<(decimal Var95, decimal Sharpe, decimal Sortino, decimal Volatility, decimal TopFive, decimal MaxPosition)?>(
            """
            SELECT var_95_amount, sharpe_ratio, sortino_ratio, volatility_annualized, top_five_percent, max_single_position
            FROM risk_management.risk_metrics
            WHERE portfolio_id = @portfolioId
            ORDER BY calculation_date DESC, published_at DESC
            LIMIT 1
            """, new { portfolioId });
        // When no metrics row exists, every figure is zero, and the health score and insights are
        // computed from those zeros. A stored volatility of 0.18 becomes 18 here.
        var metrics = latest is { } m
            ? new RiskMetricsSnapshot(m.Var95, m.Sharpe, m.Sortino, m.Volatility * 100m, m.TopFive, m.MaxPosition)
            : new RiskMetricsSnapshot(0m, 0m, 0m, 0m, 0m, 0m);

        // The latest completed result of each scenario.
        var stress = (await connection.QueryAsync<(string Scenario, decimal LossPercent, decimal StressedVar)>(
            """
            SELECT DISTINCT ON (scenario_id) scenario_id, portfolio_loss_percent, stressed_var
            FROM risk_management.stress_test_results
            WHERE portfolio_id = @portfolioId AND status = 'Completed'
            ORDER BY scenario_id, completed_at DESC
            """, new { portfolioId }))
            .Select(s => new SimpleStressResult(s.Scenario, s.LossPercent, s.StressedVar))
            .ToList();

        // The status column fills Severity. Only alerts that are not removed and are in Initial,
        // Warning or Critical are read. The SQL sets no order: RankAlertsBySeverity orders them
        // for the response, while the health score and insights receive the unranked list.
        var alerts = (await connection.QueryAsync<(Guid AlertId, string Threshold, decimal CurrentValue, string Severity, string Message)>(
            """
            SELECT alert_id, threshold_type, current_value, status, message
            FROM risk_management.risk_alerts
            WHERE portfolio_id = @portfolioId AND removed_at IS NULL AND status IN ('Initial', 'Warning', 'Critical')
            """, new { portfolioId }))
            .Select(a => new ActiveAlert(a.AlertId, a.Threshold, a.CurrentValue, a.Severity, a.Message))
            .ToList();

        // Reading the clock once means SnapshotDate, taken as the UTC date, and LastUpdate cannot
        // disagree.
        var now = _clock.UtcNow.UtcDateTime;
        return new DashboardResponse
        {
            PortfolioId = portfolioId,
            SnapshotDate = DateOnly.FromDateTime(now),
            Portfolio = new PortfolioDto
            {
                TotalValue = portfolio.TotalValue,
                Positions = portfolio.Positions.Select(p => new PositionSummaryDto
                {
                    Symbol = p.Symbol,
                    Quantity = p.Quantity,
                    MarketPrice = p.MarketPrice,
                    MarketValue = p.MarketValue,
                    WeightPercent = p.WeightPercent
                }).ToList()
            },
            RiskMetrics = new RiskMetricsDto(metrics.VAR95, metrics.SharpeRatio, metrics.SortinoRatio, metrics.VolatilityPercent, metrics.TopFivePercent, metrics.MaxPositionPercent),
            StressResults = stress.Select(s => new StressResultDto(s.Scenario, s.PortfolioLossPercent, s.StressedVAR)).ToList(),
            ActiveAlerts = DashboardPolicy.RankAlertsBySeverity(alerts).Select(a => new DashboardAlertDto(a.AlertId, a.Threshold, a.CurrentValue, a.Severity, a.Message)).ToList(),
            HealthScore = DashboardPolicy.CalculateHealthScore(metrics, alerts),
            RiskInsights = DashboardPolicy.SummarizeRiskInsights(metrics, stress, alerts),
            LastUpdate = now
        };
    }
}
