/*
 * Record of one symbol's price series as date and decimal price pairs, kept in a mutable list.
 */
namespace ObleNor.Modules.ModelOperations.Domain;

public record PriceHistory(string Symbol, List<(DateOnly Date, decimal Price)> Prices);
