/*
 * Seven lifecycle states; Research is the default, zero-valued member.
 */
namespace ObleNor.Modules.ModelOperations.Domain;

public enum ModelLifecycleState
{
    Research,
    Challenger,
    Shadow,
    Candidate,
    Approved,
    Retired,
    RolledBack
}
