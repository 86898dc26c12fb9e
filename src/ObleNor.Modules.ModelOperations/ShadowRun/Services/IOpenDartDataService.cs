namespace ObleNor.Modules.ModelOperations.ShadowRun.Services;

/// <summary>Service to fetch Korean market data from OpenDart (Financial Supervisory Service).</summary>
public interface IOpenDartDataService
{
    /// <summary>Fetch quarterly report/disclosure items for a corporation.</summary>
    Task<IReadOnlyList<DisclosureItem>> GetDisclosuresAsync(
        string corpCode,
        DateOnly startDate,
        DateOnly endDate,
        CancellationToken cancellationToken);

    /// <summary>Fetch financial metrics (revenue, net income) for a company.</summary>
    Task<IReadOnlyList<FinancialDataItem>> GetQuarterlyFinancialsAsync(
        string corpCode,
        int year,
        CancellationToken cancellationToken);
}
