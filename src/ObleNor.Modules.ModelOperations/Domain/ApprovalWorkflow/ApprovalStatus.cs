/*
 * Stages of an approval, declared from Draft through Active, plus Rejected.
 */
namespace ObleNor.Modules.ModelOperations.Domain.ApprovalWorkflow;

public enum ApprovalStatus
{
    Draft,
    Proposed,
    Approved,
    Active,
    Rejected
}
