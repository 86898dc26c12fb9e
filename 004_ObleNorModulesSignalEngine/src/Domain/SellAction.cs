namespace ObleNor.Modules.SignalEngine.Domain;

/// <summary>
/// Member names are persisted as text, upper-cased in storage.
/// </summary>
public enum SellAction
{
    Hold,
    PartialSell,
    FullSell
}
