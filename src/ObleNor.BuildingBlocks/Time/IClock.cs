/*
 * Exposes the current UTC time through an injectable interface.
 */
namespace ObleNor.BuildingBlocks.Time;

public interface IClock
{
    DateTimeOffset UtcNow { get; }
}
