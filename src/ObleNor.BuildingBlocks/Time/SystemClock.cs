/*
 * Supplies the real current UTC time through the clock interface.
 */
namespace ObleNor.BuildingBlocks.Time;

public sealed class SystemClock : IClock
{
    public DateTimeOffset UtcNow => DateTimeOffset.UtcNow;
}
