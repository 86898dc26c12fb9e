/*
 * Six execution states; Requested, declared first, is the default value.
 */
namespace ObleNor.Modules.ModelOperations.Domain;

public enum ModelOperationExecutionState
{
    Requested,
    Running,
    Succeeded,
    BusinessHold,
    Failed,
    Quarantined
}
