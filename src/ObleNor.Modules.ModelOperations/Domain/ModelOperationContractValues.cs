/*
 * Extension methods turn the automation mode and cadence enums into fixed upper-case,
 * underscore-separated contract strings. Any value without a listed arm, such as an undefined cast
 * integer, throws ArgumentOutOfRangeException instead of falling back to a default.
 */
namespace ObleNor.Modules.ModelOperations.Domain;

public static class ModelOperationContractValues
{
    public static string ToContractValue(this AutomationMode mode)
    {
        return mode switch
        {
            AutomationMode.EvaluationOnly => "EVALUATION_ONLY",
            AutomationMode.ProposalOnly => "PROPOSAL_ONLY",
            AutomationMode.DrillOnly => "DRILL_ONLY",
            _ => throw new ArgumentOutOfRangeException(nameof(mode), mode, null)
        };
    }

    /// <summary>
    /// A new cadence member needs its own arm here, or converting it throws at runtime.
    /// </summary>
    public static string ToContractValue(this ModelOperationCadence cadence)
    {
        return cadence switch
        {
            ModelOperationCadence.Daily => "DAILY",
            ModelOperationCadence.Weekly => "WEEKLY",
            ModelOperationCadence.Monthly => "MONTHLY",
            ModelOperationCadence.Quarterly => "QUARTERLY",
            ModelOperationCadence.EventDriven => "EVENT_DRIVEN",
            _ => throw new ArgumentOutOfRangeException(nameof(cadence), cadence, null)
        };
    }
}
