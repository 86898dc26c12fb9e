/*
 * Validates a model operation definition before use: it throws InvalidOperationException unless
 * the automation mode is evaluation-, proposal- or drill-only and the queue starts with "q-".
 */
namespace ObleNor.Modules.ModelOperations.Domain;

public static class ModelOperationExecutionBoundary
{
    public const string BoundaryCode = "EVIDENCE_ONLY_NO_AUTO_MODEL_OR_ORDER_MUTATION";

    public static void EnsureAllowed(ModelOperationDefinition definition)
    {
        ArgumentNullException.ThrowIfNull(definition);
        if (definition.AutomationMode is not (AutomationMode.EvaluationOnly or AutomationMode.ProposalOnly or AutomationMode.DrillOnly))
            throw new InvalidOperationException($"Operation {definition.OperationCode} violates {BoundaryCode}.");
        // The ordinal check is case-sensitive, so a queue such as "Q-control" is rejected.
        if (!definition.Queue.StartsWith("q-", StringComparison.Ordinal))
            throw new InvalidOperationException($"Operation {definition.OperationCode} has an unapproved queue.");
    }
}
