/*
 * Serves a portfolio's risk alerts over HTTP and promotes open alerts up a severity ladder in the
 * background. GetAlertsEndpoint parses the route id and passes it to IAlertService. AlertService
 * runs two queries on one connection: one for open alerts and one for at most ten resolved alerts.
 * It maps each row into an AlertDto. AlertEscalationJobHandler walks every open Initial or Warning
 * alert and promotes it by its age since triggered_at. The status column ties all three together:
 * the job writes Warning and Critical, and the service reads the status back as Severity.
 */
using FastEndpoints;
using System.Text.Json;
using Npgsql;

namespace ObleNor.Host.Features.Portfolio;

// Response DTO: Get Portfolio Alerts
public sealed class GetAlertsResponse
{
    /// <summary>
    /// Filled in the order the active query returns: alerts that have a critical_at come first,
    /// newest first, and those without one come last.
    /// </summary>
    public List<AlertDto> ActiveAlerts { get; set; } = new();
    /// <summary>
    /// Holds at most ten entries, with the newest resolution first.
    /// </summary>
    public List<AlertDto> ResolvedAlerts { get; set; } = new();
}

public sealed class AlertDto
{
    public Guid AlertId { get; set; }
    public string ThresholdType { get; set; } = "";
    /// <summary>
    /// Holds the row's status column (Initial, Warning, Critical or Resolved), not a separate
    /// severity field.
    /// </summary>
    public string Severity { get; set; } = "";
    public decimal CurrentValue { get; set; }
    public decimal Threshold { get; set; }
    public DateTime TriggeredAt { get; set; }
    public string Message { get; set; } = "";
}

// Endpoint: Get Portfolio Alerts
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
        // The null-forgiving operator only silences the compiler; a missing route value still
        // fails TryParse below.
        var portfolioIdStr = Route<string>("portfolioId")!;
        if (!Guid.TryParse(portfolioIdStr, out var portfolioId))
        {
            // ThrowError throws, ending the request with a validation error, so the return is
            // never reached.
            ThrowError("Invalid portfolio ID");
            return;
        }

        var response = await _alertService.GetAlertsAsync(portfolioId, ct);

        // The body is written by hand with default JsonSerializer options, so property names keep
        // their C# casing, for example ActiveAlerts.
        HttpContext.Response.StatusCode = 200;
        HttpContext.Response.ContentType = "application/json";

        await HttpContext.Response.WriteAsync(JsonSerializer.Serialize(response), ct);
    }
}

// Service: Get portfolio alerts
public class AlertService : IAlertService
{
    private readonly NpgsqlDataSource _dataSource;

    public AlertService(NpgsqlDataSource dataSource)
    {
        _dataSource = dataSource;
    }

    /// <summary>
    /// Returns both lists empty when the portfolio has no alerts or does not exist; the result does
    /// not distinguish these two cases.
    /// </summary>
    public async Task<GetAlertsResponse> GetAlertsAsync(Guid portfolioId, CancellationToken ct)
    {
        var response = new GetAlertsResponse();

        await using var connection = await _dataSource.OpenConnectionAsync(ct);
        await using var activeCmd = connection.CreateCommand();

        // Get active alerts (not removed)
        activeCmd.CommandText = """
            SELECT alert_id, threshold_type, status, current_value, threshold_value, triggered_at, message
            FROM risk_management.risk_alerts
            WHERE portfolio_id = @portfolioId AND removed_at IS NULL AND status IN ('Initial', 'Warning', 'Critical')
            ORDER BY critical_at DESC NULLS LAST;
            """;
        activeCmd.Parameters.AddWithValue("@portfolioId", portfolioId);

        // Ordinals 0 to 6 follow the SELECT list. A NULL in any column makes its getter throw, for
        // example GetString on a NULL message.
        await using var activeReader = await activeCmd.ExecuteReaderAsync(ct);
        while (await activeReader.ReadAsync(ct))
        {
            response.ActiveAlerts.Add(new AlertDto
            {
                AlertId = activeReader.GetGuid(0),
                ThresholdType = activeReader.GetString(1),
                Severity = activeReader.GetString(2),
                CurrentValue = activeReader.GetDecimal(3),
                Threshold = activeReader.GetDecimal(4),
                TriggeredAt = activeReader.GetDateTime(5),
                Message = activeReader.GetString(6)
            });
        }
        // The reader must be closed before the second command runs, because an Npgsql connection
        // executes only one command at a time.
        await activeReader.CloseAsync();

        // Get recently resolved alerts
        await using var resolvedCmd = connection.CreateCommand();
        // A row counts only if it is both removed and Resolved. A removed alert in any other
        // status appears in neither list.
        resolvedCmd.CommandText = """
            SELECT alert_id, threshold_type, status, current_value, threshold_value, triggered_at, message
            FROM risk_management.risk_alerts
            WHERE portfolio_id = @portfolioId AND removed_at IS NOT NULL AND status = 'Resolved'
            ORDER BY resolved_at DESC LIMIT 10;
            """;
        resolvedCmd.Parameters.AddWithValue("@portfolioId", portfolioId);

        await using var resolvedReader = await resolvedCmd.ExecuteReaderAsync(ct);
        while (await resolvedReader.ReadAsync(ct))
        {
            response.ResolvedAlerts.Add(new AlertDto
            {
                AlertId = resolvedReader.GetGuid(0),
                ThresholdType = resolvedReader.GetString(1),
                Severity = resolvedReader.GetString(2),
                CurrentValue = resolvedReader.GetDecimal(3),
                Threshold = resolvedReader.GetDecimal(4),
                TriggeredAt = resolvedReader.GetDateTime(5),
                Message = resolvedReader.GetString(6)
            });
        }

        return response;
    }
}

// Job Handler: Alert Escalation
public class AlertEscalationJobHandler : IAlertEscalationJob
{
    private readonly NpgsqlDataSource _dataSource;

    public AlertEscalationJobHandler(NpgsqlDataSource dataSource)
    {
        _dataSource = dataSource;
    }

    /// <summary>
    /// One run promotes an alert by at most one level. Example: an Initial alert triggered 400
    /// seconds ago becomes Warning on this run and Critical on the next, because both thresholds
    /// count from triggered_at.
    /// </summary>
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
        // A second connection is needed for the UPDATEs because the first is still streaming the
        // reader.
        await using var updateConnection = await _dataSource.OpenConnectionAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            var alertId = reader.GetGuid(0);
            var currentStatus = reader.GetString(2);
            var triggeredAt = reader.GetDateTime(3);

            var secondsSinceTriggered = (DateTime.UtcNow - triggeredAt).TotalSeconds;

            // Example: an Initial alert triggered 150 seconds ago passes 150 >= 120 and moves to
            // Warning. At 90 seconds nothing happens until a later run.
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
