/*
 * Record bundling seven decimal risk figures as plain values, with no calculation or validation of
 * its own.
 */
using ObleNor.Modules.ModelOperations.Domain;

namespace ObleNor.Modules.ModelOperations.Domain;

public record RiskMetrics(
    decimal VAR95,
    decimal Sharpe,
    decimal Sortino,
    decimal Volatility,
    decimal TopFivePercent,
    decimal HirschmanIndex,
    decimal MaxSinglePosition);
