/*
 * Six reentry states. Their implicit values follow declaration order, starting at zero.
 */
namespace ObleNor.Modules.SignalEngine.Domain;

public enum ReentryState
{
    Watching,
    Ready,
    Reentered,
    Open,
    Expired,
    Closed
}
