using FastEndpoints;
using System.Text.Json;
using Npgsql;

namespace ObleNor.Host.Features.Portfolio;

// Response DTO for Feature 08.03 — Get Portfolio Alerts
public sealed class GetAlertsResponse
{
    public List<AlertDto> ActiveAlerts { get; set; } = new();
    public List<AlertDto> ResolvedAlerts { get; set; } = new();
}

public sealed class AlertDto
{
    public Guid AlertId { get; set; }
    public string ThresholdType { get; set; } = "";
    public string Severity { get; set; } = "";
    public decimal CurrentValue { get; set; }
    public decimal Threshold { get; set; }
    public DateTime TriggeredAt { get; set; }
    public string Message { get; set; } = "";
}

// Feature 08.03 — Endpoint: Get Portfolio Alerts
public sealed class GetAlertsEndpoint : EndpointWithoutRequest<GetAlertsResponse>
{
    private readonly IAlertService _alertService;

    public GetAlertsEndpoint(IAlertService alertService)
    {
        _alertService = alertService;
    }

    public override void Configure()
    {
        Get("/api/portfolio/{portfolioId}/alerts");
        Roles("RiskAnalyst");
    }

    public override async Task HandleAsync(CancellationToken ct)
    {
        var portfolioIdStr = Route<string>("portfolioId")!;
        if (!Guid.TryParse(portfolioIdStr, out var portfolioId))
        {
            ThrowError("Invalid portfolio ID");
            return;
        }

        var response = await _alertService.GetAlertsAsync(portfolioId, ct);

        HttpContext.Response.StatusCode = 200;
        HttpContext.Response.ContentType = "application/json";

        await HttpContext.Response.WriteAsync(JsonSerializer.Serialize(response), ct);
    }
}

// Service: Get portfolio alerts (Feature 08.03)
public class AlertService : IAlertService
{
    private readonly NpgsqlDataSource _dataSource;

    public AlertService(NpgsqlDataSource dataSource)
    {
        _dataSource = dataSource;
    }

    public async Task<GetAlertsResponse> GetAlertsAsync(Guid portfolioId, CancellationToken ct)
    {
        var response = new GetAlertsResponse();

        await using var connection = await _dataSource.OpenConnectionAsync(ct);
        await using var cmd1 = connection.CreateCommand();

        // Get active alerts (not removed)
        cmd1.CommandText = """
            SELECT alert_id, threshold_type, status, current_value, threshold_value, triggered_at, message
            FROM risk_management.risk_alerts
            WHERE portfolio_id = @portfolioId AND removed_at IS NULL AND status IN ('Initial', 'Warning', 'Critical')
            ORDER BY critical_at DESC NULLS LAST;
            """;
        cmd1.Parameters.AddWithValue("@portfolioId", portfolioId);

        await using var reader1 = await cmd1.ExecuteReaderAsync(ct);
        while (await reader1.ReadAsync(ct))
        {
            response.ActiveAlerts.Add(new AlertDto
            {
                AlertId = reader1.GetGuid(0),
                ThresholdType = reader1.GetString(1),
                Severity = reader1.GetString(2),
                CurrentValue = reader1.GetDecimal(3),
                Threshold = reader1.GetDecimal(4),
                TriggeredAt = reader1.GetDateTime(5),
                Message = reader1.GetString(6)
            });
        }
        await reader1.CloseAsync();

        // Get recently resolved alerts
        await using var cmd2 = connection.CreateCommand();
        cmd2.CommandText = """
            SELECT alert_id, threshold_type, status, current_value, threshold_value, triggered_at, message
            FROM risk_management.risk_alerts
            WHERE portfolio_id = @portfolioId AND removed_at IS NOT NULL AND status = 'Resolved'
            ORDER BY resolved_at DESC LIMIT 10;
            """;
        cmd2.Parameters.AddWithValue("@portfolioId", portfolioId);

        await using var reader2 = await cmd2.ExecuteReaderAsync(ct);
        while (await reader2.ReadAsync(ct))
        {
            response.ResolvedAlerts.Add(new AlertDto
            {
                AlertId = reader2.GetGuid(0),
                ThresholdType = reader2.GetString(1),
                Severity = reader2.GetString(2),
                CurrentValue = reader2.GetDecimal(3),
                Threshold = reader2.GetDecimal(4),
                TriggeredAt = reader2.GetDateTime(5),
                Message = reader2.GetString(6)
            });
        }

        return response;
    }
}

// Job Handler: Alert Escalation (Feature 08.03)
public class AlertEscalationJobHandler : IAlertEscalationJob
{
    private readonly NpgsqlDataSource _dataSource;

    public AlertEscalationJobHandler(NpgsqlDataSource dataSource)
    {
        _dataSource = dataSource;
    }

    public async Task ExecuteAsync(CancellationToken ct)
    {
        // Escalate alerts: Initial → Warning (2 min), Warning → Critical (5 min)
        await using var connection = await _dataSource.OpenConnectionAsync(ct);
        await using var cmd = connection.CreateCommand();

        cmd.CommandText = """
            SELECT alert_id, threshold_type, status, triggered_at
            FROM risk_management.risk_alerts
            WHERE removed_at IS NULL AND status IN ('Initial', 'Warning');
            """;

        await using var reader = await cmd.ExecuteReaderAsync(ct);
        await using var updateConnection = await _dataSource.OpenConnectionAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            var alertId = reader.GetGuid(0);
            var currentStatus = reader.GetString(2);
            var triggeredAt = reader.GetDateTime(3);

            var secondsSinceTriggered = (DateTime.UtcNow - triggeredAt).TotalSeconds;

            if (currentStatus == "Initial" && secondsSinceTriggered >= 120) // 2 minutes
            {
                // Escalate to Warning
                await using var updateCmd = updateConnection.CreateCommand();
                updateCmd.CommandText = "UPDATE risk_management.risk_alerts SET status = 'Warning', warned_at = CURRENT_TIMESTAMP WHERE alert_id = @alertId;";
                updateCmd.Parameters.AddWithValue("@alertId", alertId);
                await updateCmd.ExecuteNonQueryAsync(ct);
            }
            else if (currentStatus == "Warning" && secondsSinceTriggered >= 300) // 5 minutes
            {
                // Escalate to Critical
                await using var updateCmd = updateConnection.CreateCommand();
                updateCmd.CommandText = "UPDATE risk_management.risk_alerts SET status = 'Critical', critical_at = CURRENT_TIMESTAMP WHERE alert_id = @alertId;";
                updateCmd.Parameters.AddWithValue("@alertId", alertId);
                await updateCmd.ExecuteNonQueryAsync(ct);
            }
        }
    }
}
