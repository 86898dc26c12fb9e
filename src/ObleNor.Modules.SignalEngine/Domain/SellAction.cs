namespace ObleNor.Modules.SignalEngine.Domain;

/// <summary>
/// Member names are persisted as text.
/// </summary>
public enum SellAction
{
    Hold,
    PartialSell,
    FullSell
}
