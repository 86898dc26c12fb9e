/*
 * Contract for fetching fee-schedule entries over a date range and daily OHLCV bars for one
 * ticker, using DataBackfiller types.
 */
using DataBackfiller;

namespace ObleNor.Modules.ModelOperations.ShadowRun;

public interface IKrxDataService
{
    Task<IReadOnlyList<FeeScheduleEntry>> GetFeeScheduleAsync(DateOnly startDate, DateOnly endDate, CancellationToken cancellationToken);
    Task<IReadOnlyList<OhlcvBar>> GetDailyOhlcvAsync(string ticker, DateOnly startDate, DateOnly endDate, CancellationToken cancellationToken);
}
