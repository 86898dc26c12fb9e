/*
 * Provides a guard that unconditionally throws KisTradingDisabledException, so every KIS call
 * invoking it stops before any request.
 */
namespace ObleNor.Modules.ModelOperations.TradeExecution;

public sealed class KisTradingDisabledException() : InvalidOperationException(
    "KIS trading is hard-disabled. No buy, sell, cancel, status, or settlement call is permitted.");

public static class KisTradingHardOff
{
    public static void EnsureDisabled()
    {
        throw new KisTradingDisabledException();
    }
}
