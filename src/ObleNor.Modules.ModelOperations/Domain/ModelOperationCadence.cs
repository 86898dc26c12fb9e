/*
 * Five cadences, from Daily to EventDriven; Daily is the default value.
 */
namespace ObleNor.Modules.ModelOperations.Domain;

public enum ModelOperationCadence
{
    Daily,
    Weekly,
    Monthly,
    Quarterly,
    EventDriven
}
