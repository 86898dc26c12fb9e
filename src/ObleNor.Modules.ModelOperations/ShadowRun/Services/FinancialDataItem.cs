namespace ObleNor.Modules.ModelOperations.ShadowRun.Services;

/// <summary>Quarterly financial metrics for a company.</summary>
public record FinancialDataItem(
    string corpCode,
    string quarter,
    int year,
    decimal revenue,
    decimal netIncome,
    decimal operatingCashFlow,
    DateOnly asOfDate);
