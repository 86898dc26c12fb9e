/*
 * Three automation modes; EvaluationOnly is the zero-valued default member.
 */
namespace ObleNor.Modules.ModelOperations.Domain;

public enum AutomationMode
{
    EvaluationOnly,
    ProposalOnly,
    DrillOnly
}
