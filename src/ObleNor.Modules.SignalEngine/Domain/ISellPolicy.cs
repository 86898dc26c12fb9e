/*
 * Contract for a sell policy: a priority, an id and an evaluation.
 */
namespace ObleNor.Modules.SignalEngine.Domain;

public interface ISellPolicy
{
    int Priority { get; }
    string PolicyId { get; }
    SellPolicyResult Evaluate(SellDecisionInput input);
}
