/*
 * Six gate outcomes; Pass, declared first, is the enum's default value.
 */
namespace ObleNor.Modules.ModelOperations.Domain;

public enum GateDecision
{
    Pass,
    Warn,
    Hold,
    Fail,
    PromotionReady,
    EvidenceBlocked
}
