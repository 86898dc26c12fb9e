/*
 * Five reconciliation actions; None is declared first, so it is the default.
 */
namespace ObleNor.Modules.ModelOperations.Domain;

public enum EvaluationReconciliationAction
{
    None,
    PlanMissing,
    QuarantineDuplicate,
    BusinessHoldLate,
    RecalculateRevision
}
