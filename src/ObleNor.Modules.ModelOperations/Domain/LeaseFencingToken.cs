/*
 * Wraps a long counter; Next increments it, throwing OverflowException at long.MaxValue.
 */
namespace ObleNor.Modules.ModelOperations.Domain;

public readonly record struct LeaseFencingToken(long Value)
{
    public static LeaseFencingToken Next(LeaseFencingToken current) => new(checked(current.Value + 1));
}
