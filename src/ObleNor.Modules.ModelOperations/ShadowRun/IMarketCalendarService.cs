/*
 * Contract that returns the trading-session dates between a start and an end date.
 */
namespace ObleNor.Modules.ModelOperations.ShadowRun;

public interface IMarketCalendarService
{
    Task<IReadOnlyList<DateOnly>> GetTradingSessionsAsync(DateOnly startDate, DateOnly endDate, CancellationToken cancellationToken);
}
