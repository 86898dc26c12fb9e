/*
 * Accepts a request to start a shadow run over a date window, records the run as queued and hands
 * execution to a Hangfire background job. The handler checks the model id, then builds a
 * ShadowRunCommand with a fresh run id and idempotency key. It writes the queued row through
 * ShadowRunQueries and then enqueues ShadowRunJob with that command. Because the insert is awaited
 * first, the row exists before the job is submitted. The response returns the run id, the Hangfire
 * job id, a fixed 3600-second estimate and the creation time.
 */
using System;
using System.Text.Json.Serialization;
using FastEndpoints;
using Hangfire;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using ObleNor.Modules.ModelOperations.ShadowRun;
using ObleNor.BuildingBlocks.Time;
using ObleNor.Host.Endpoints;
using ObleNor.Host.Features;
using ObleNor.Host.Jobs;

namespace ObleNor.Host.Features.ShadowRun;

/// <summary>
/// Initiates a shadow run backtest.
/// Delegates to Hangfire background job for async shadow run execution.
/// Returns run reference with estimated completion time (~1 hour).
/// </summary>

public sealed class InitiateShadowRunRequest {
    [JsonPropertyName("modelId")]
    public Guid ModelId { get; set; }

    [JsonPropertyName("windowStart")]
    public DateOnly WindowStart { get; set; }

    [JsonPropertyName("windowEnd")]
    public DateOnly WindowEnd { get; set; }

    [JsonPropertyName("phaseFilter")]
    public string PhaseFilter { get; set; } = "All";
}

public sealed class InitiateShadowRunHandler(
    IBackgroundJobClient backgroundJobClient,
    ShadowRunQueries queries,
    IClock clock,
    ILogger<InitiateShadowRunHandler> logger) {

    /// <summary>
    /// Precompiled log delegate that formats both window dates as yyyy-MM-dd.
    /// </summary>
    static readonly Action<ILogger, Guid, Guid, DateOnly, DateOnly, Exception?> LogInitiated =
        LoggerMessage.Define<Guid, Guid, DateOnly, DateOnly>(
            LogLevel.Information,
            new EventId(1, nameof(LogInitiated)),
            "Shadow run {RunId} initiated for model {ModelId} ({Start:yyyy-MM-dd} to {End:yyyy-MM-dd})");

    static readonly Action<ILogger, Guid, Exception?> LogJobEnqueued =
        LoggerMessage.Define<Guid>(
            LogLevel.Information,
            new EventId(2, nameof(LogJobEnqueued)),
            "Hangfire job enqueued for shadow run {RunId}");

    public async Task<InitiateShadowRunResponse> HandleAsync(
        InitiateShadowRunRequest request,
        Guid correlationId,
        CancellationToken cancellationToken) {
        
        // Only the empty Guid is rejected; the window dates and their order go through unchecked.
        if (request.ModelId == Guid.Empty) {
            throw new InvalidOperationException("ModelId cannot be empty");
        }

        // Every call gets a new key, so two identical requests create two separate runs.
        var idempotencyKey = Guid.NewGuid();
        var runId = Guid.NewGuid();

        var command = new ShadowRunCommand(
            request.ModelId,
            correlationId,
            idempotencyKey,
            request.WindowStart,
            request.WindowEnd,
            ParsePhaseFilter(request.PhaseFilter)
        ) { RunId = runId };

        LogInitiated(logger, runId, request.ModelId, request.WindowStart, request.WindowEnd, null);

        // The same timestamp is used for the stored row and the response, so both report one
        // creation time.
        var createdAt = clock.UtcNow;
        await queries.InsertShadowRunQueuedAsync(runId, request.ModelId, request.WindowStart, request.WindowEnd, createdAt, cancellationToken);

        // The job receives CancellationToken.None, so cancelling the HTTP request does not cancel
        // the queued execution. Hangfire stores the command argument with the job.
        var jobId = backgroundJobClient.Enqueue<ShadowRunJob>(
            job => job.ExecuteAsync(command, CancellationToken.None)
        );

        LogJobEnqueued(logger, runId, null);

        return new InitiateShadowRunResponse(
            runId,
            "Queued",
            jobId,
            EstimatedSeconds: 3600,
            createdAt
        );
    }

    /// <summary>
    /// Matching is exact and case-sensitive: "BearMarket" maps to BearMarket, but "bearmarket" or
    /// any unknown name falls through to All rather than failing.
    /// </summary>
    private static MarketPhaseFilter ParsePhaseFilter(string phase) {
        return phase switch {
            "BullMarket" => MarketPhaseFilter.BullMarket,
            "BearMarket" => MarketPhaseFilter.BearMarket,
            "Sideways" => MarketPhaseFilter.Sideways,
            "HighVolatility" => MarketPhaseFilter.HighVolatility,
            _ => MarketPhaseFilter.All
        };
    }
}
