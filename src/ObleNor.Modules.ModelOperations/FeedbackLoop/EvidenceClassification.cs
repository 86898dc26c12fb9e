/*
 * Four evidence classifications; Source is the default zero-valued member.
 */
namespace ObleNor.Modules.ModelOperations.FeedbackLoop;

public enum EvidenceClassification
{
    Source,
    Assumption,
    Unknown,
    DecisionRequired
}
