using ObleNor.Data;

namespace ObleNor.Modules.ModelOperations.ShadowRun.Services;

public interface IOpenDartDataService
{
    Task<IReadOnlyList<DisclosureItem>> GetDisclosuresAsync(string corpCode, DateOnly startDate, DateOnly endDate, CancellationToken cancellationToken);
    Task<IReadOnlyList<FinancialDataItem>> GetQuarterlyFinancialsAsync(string corpCode, int year, CancellationToken cancellationToken);
}
