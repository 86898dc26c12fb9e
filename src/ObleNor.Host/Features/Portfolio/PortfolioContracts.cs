/*
 * Contracts for the portfolio risk services and jobs. Program registers all six as scoped
 * services.
 */
namespace ObleNor.Host.Features.Portfolio;

public interface IAlertService
{
    Task<GetAlertsResponse> GetAlertsAsync(Guid portfolioId, CancellationToken ct);
}

/// <summary>
/// Program schedules this job as the Hangfire recurring job alert-escalation, which runs every
/// minute.
/// </summary>
public interface IAlertEscalationJob
{
    Task ExecuteAsync(CancellationToken ct);
}

public interface IDashboardService
{
    /// <summary>
    /// Null when the portfolio holds no positions.
    /// </summary>
    Task<DashboardResponse?> GetDashboardAsync(Guid portfolioId, CancellationToken ct);
}

public interface IStressTestService
{
    Task<Guid> ScheduleStressTestAsync(Guid portfolioId, string scenarioId, string correlationId, CancellationToken ct);
}

public interface IStressTestJob
{
    Task ExecuteAsync(Guid stressTestId, Guid portfolioId, string scenarioId, string correlationId, CancellationToken ct);
}

public interface IRiskCalculationJob
{
    Task ExecuteAsync(Guid portfolioId, DateOnly calculationDate, CancellationToken ct);
}
