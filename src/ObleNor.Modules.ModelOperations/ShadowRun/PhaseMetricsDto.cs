/*
 * Per-phase summary of trading days, return, Sharpe, win rate and drawdown.
 */
using Microsoft.Extensions.Logging;

namespace ObleNor.Modules.ModelOperations.ShadowRun;

public record PhaseMetricsDto(
    int TradingDays,
    decimal Return,
    decimal Sharpe,
    decimal WinRate,
    decimal MaxDrawdown);
