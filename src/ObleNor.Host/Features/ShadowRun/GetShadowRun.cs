/*
 * Defines the response shape for reading one shadow run: its ids, status text, creation and
 * completion times, optional performance metrics, optional gate results and optional error text.
 */
using System;
using System.Text.Json.Serialization;
using FastEndpoints;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using ObleNor.Modules.ModelOperations.ShadowRun;
using ObleNor.BuildingBlocks.Time;
using ObleNor.Host.Endpoints;
using ObleNor.Host.Features;

namespace ObleNor.Host.Features.ShadowRun;

/// <summary>
/// Shadow run status and metrics.
/// </summary>

public sealed record ShadowRunMetricsDto(
    decimal TotalReturn,
    decimal SharpeRatio,
    [property: JsonPropertyName("calmurRatio")] decimal CalmarRatio,
    decimal MaximumDrawdown,
    decimal WinRate,
    decimal ProbOfBacktestOverfit,
    decimal DailySharePercentile,
    int TradingDays
);

/// <summary>
/// AllGatesPassed is a separate field, not computed here from the other three flags, so the record
/// does not enforce that they agree.
/// </summary>
public sealed record ValidationGatesDto(
    bool PboUnder20,
    bool DsrAbove95,
    bool CostTwoXPositive,
    bool AllGatesPassed
);

/// <summary>
/// CompletedAt, Metrics, ValidationGates and ErrorMessage are nullable, so a response can be built
/// for a run that has none of them.
/// </summary>
public sealed record GetShadowRunResponse(
    Guid RunId,
    Guid ModelId,
    string Status,
    DateTimeOffset CreatedAt,
    DateTimeOffset? CompletedAt,
    ShadowRunMetricsDto? Metrics,
    ValidationGatesDto? ValidationGates,
    string? ErrorMessage
);
