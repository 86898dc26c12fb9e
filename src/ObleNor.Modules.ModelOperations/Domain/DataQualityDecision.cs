/*
 * Four data-quality outcomes, declared Accept through Reject; Accept is the default.
 */
namespace ObleNor.Modules.ModelOperations.Domain;

public enum DataQualityDecision
{
    Accept,
    AcceptWithWarning,
    Quarantine,
    Reject
}
