namespace ObleNor.Host.Features.Portfolio;

/// <summary>
/// Risk alert for a metric measured against a threshold.
/// </summary>
public record DashboardAlertDto(
    Guid AlertId,
    string Threshold,
    decimal CurrentValue,
    string Severity,
    string Message);
