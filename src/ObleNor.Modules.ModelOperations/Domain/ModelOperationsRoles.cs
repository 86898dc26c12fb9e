namespace ObleNor.Modules.ModelOperations.Domain;

/// <summary>
/// Role claim values that may read the model operations plan.
/// </summary>
public static class ModelOperationsRoles
{
    public const string LeadQuant = "LeadQuant";
    public const string Risk = "Risk";
    public const string Operations = "Operations";
    public const string Administrator = "Administrator";
}
