/*
 * Four market regimes; Bull, declared first, is the default value.
 */
namespace ObleNor.Modules.ModelOperations.ShadowRun;
public enum MarketRegime { Bull, Bear, Sideways, HighVolatility }
