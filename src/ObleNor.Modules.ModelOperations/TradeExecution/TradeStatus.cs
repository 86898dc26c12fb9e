/*
 * Trade lifecycle states with fixed numeric values, from Pending (0) through Reconciled (6), plus
 * Errored (7).
 */
namespace ObleNor.Modules.ModelOperations.TradeExecution;

/// <summary>
/// Trade execution status
/// </summary>
public enum TradeStatus
{
    Pending = 0,
    Submitted = 1,
    Accepted = 2,
    PartiallyFilled = 3,
    FullyFilled = 4,
    Confirmed = 5,
    Reconciled = 6,
    Errored = 7
}
