/*
 * Serves the risk dashboard for one portfolio to callers in the RiskAnalyst role: it parses the
 * portfolioId query value, asks the dashboard service for that portfolio's data and writes the
 * data as JSON.
 */
using FastEndpoints;
using Microsoft.AspNetCore.Http;

namespace ObleNor.Host.Features.Portfolio;

/// <summary>
/// GET /api/dashboard/risk
/// Returns the dashboard data of a portfolio.
/// </summary>
public sealed class GetRiskDashboardEndpoint : EndpointWithoutRequest<DashboardResponse>
{
    private readonly IDashboardService _dashboardService;

    public GetRiskDashboardEndpoint(IDashboardService dashboardService)
    {
        _dashboardService = dashboardService;
    }

    public override void Configure()
    {
        Get("/api/dashboard/risk");
        Roles("RiskAnalyst");
    }

    public override async Task HandleAsync(CancellationToken ct)
    {
        // A missing key yields an empty string, so TryParse fails and the request ends through
        // ThrowError.
        var portfolioIdStr = HttpContext.Request.Query["portfolioId"].ToString();
        if (!Guid.TryParse(portfolioIdStr, out var portfolioId))
        {
            ThrowError("Portfolio ID required");
            return;
        }

        var dashboardData = await _dashboardService.GetDashboardAsync(portfolioId, ct);
        // A null result, meaning no data for that ID, also ends through ThrowError.
        if (dashboardData == null)
        {
            ThrowError("Portfolio not found");
            return;
        }

        HttpContext.Response.StatusCode = 200;
        HttpContext.Response.ContentType = "application/json";
        // The data is serialized with default System.Text.Json options and written straight to the
        // response body.
        await HttpContext.Response.WriteAsync(
            System.Text.Json.JsonSerializer.Serialize(dashboardData),
            ct);
    }
}
