/*
 * Record of daily decimal returns and a separately stored sample size; record equality compares
 * the list by reference.
 */
namespace ObleNor.Modules.ModelOperations.Domain;

public record PortfolioReturns(List<decimal> DailyReturns, int SampleSize);
