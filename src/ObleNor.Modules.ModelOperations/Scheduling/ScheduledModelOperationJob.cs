/*
 * A Hangfire job that asks IModelOperationRequestService to create one model operation request for
 * a schedule and logs the outcome. It changes no model itself. The dispatcher enqueues it with the
 * schedule id, operation code, scope, automation mode and idempotency key, and these are passed on
 * unchanged. A null result ends the job normally, while an exception from the service lets
 * Hangfire retry it.
 */
using Hangfire;
using ObleNor.Modules.ModelOperations.Application;
using Microsoft.Extensions.Logging;

namespace ObleNor.Modules.ModelOperations.Scheduling;

public sealed class ScheduledModelOperationJob
{
    private static readonly Action<ILogger, string, string, Exception?> LogModelOperationNotCreated =
        LoggerMessage.Define<string, string>(
            LogLevel.Warning,
            new EventId(1, nameof(LogModelOperationNotCreated)),
            "Model operation {OperationCode} for {ScopeKey} was not created because the approved frozen context is unavailable or the idempotency key already exists.");

    private static readonly Action<ILogger, string, string, string, string, Exception?> LogModelOperationRequested =
        LoggerMessage.Define<string, string, string, string>(
            LogLevel.Information,
            new EventId(2, nameof(LogModelOperationRequested)),
            "Requested model operation {OperationCode} for {ScopeKey} with model {ModelVersion} and dataset {DatasetId}. No model mutation is performed by this job.");

    private readonly IModelOperationRequestService service;
    private readonly ILogger<ScheduledModelOperationJob> logger;

    public ScheduledModelOperationJob(
        IModelOperationRequestService service,
        ILogger<ScheduledModelOperationJob> logger)
    {
        this.service = service;
        this.logger = logger;
    }

    /// <summary>
    /// Allows up to three retries and then leaves the job Failed. Each attempt builds a new
    /// correlation id, while the idempotency key stays the same across attempts.
    /// </summary>
    [AutomaticRetry(Attempts = 3, OnAttemptsExceeded = AttemptsExceededAction.Fail)]
    public async Task ExecuteAsync(
        Guid scheduleId,
        string operationCode,
        string scopeKey,
        string automationMode,
        string idempotencyKey)
    {
        var correlationId = $"model-operation:{operationCode}:{Guid.NewGuid():N}";
        var request = await service.RequestAsync(
            scheduleId,
            operationCode,
            scopeKey,
            automationMode,
            idempotencyKey,
            correlationId,
            CancellationToken.None);

        // Returning here instead of throwing keeps a null result from using up retries.
        if (request is null)
        {
            LogModelOperationNotCreated(logger, operationCode, scopeKey, null);
            return;
        }

        LogModelOperationRequested(
            logger,
            request.OperationCode,
            request.ScopeKey,
            request.Context.VersionSet.ModelVersion,
            request.Context.VersionSet.DatasetId,
            null);
    }
}
