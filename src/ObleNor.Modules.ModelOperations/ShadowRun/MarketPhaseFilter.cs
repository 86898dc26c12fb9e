/*
 * Five phase filters; All, declared first, is the default value.
 */
namespace ObleNor.Modules.ModelOperations.ShadowRun;
public enum MarketPhaseFilter { All, BullMarket, BearMarket, Sideways, HighVolatility }
