/*
 * Turns a GDPR erasure request into a queued Hangfire job. The handler enqueues
 * GdprRedactionJob.ExecuteAsync with the tracking, customer and correlation IDs. It returns once
 * the job is stored, before any redaction has run.
 */
using Hangfire;
using Microsoft.Extensions.Logging;

namespace ObleNor.Modules.ModelOperations.Compliance;

public class ProcessGdprRequestCommand
{
    public Guid CustomerId { get; set; }
    public string Reason { get; set; } = "Right to be forgotten (GDPR Article 17)";
    public Guid TrackingId { get; set; } = Guid.NewGuid();
    public DateTime RequestDate { get; set; }
    public Guid CorrelationId { get; set; }
}

public class ProcessGdprRequestHandler(
    IBackgroundJobClient backgroundJobClient,
    ILogger<ProcessGdprRequestHandler> logger)
{
    public async Task Handle(ProcessGdprRequestCommand request, CancellationToken ct)
    {
        try
        {
            // Hangfire stores the method call and its argument values for a worker to run later.
            // The returned job ID is only used for logging.
            var jobId = backgroundJobClient.Enqueue<GdprRedactionJob>(
                j => j.ExecuteAsync(request.TrackingId, request.CustomerId, request.CorrelationId, ct));

            logger.LogInformation(
                "GDPR request {TrackingId} queued for customer {CustomerId}: job {JobId}",
                request.TrackingId,
                request.CustomerId,
                jobId);

            // Enqueue is synchronous; this await only satisfies the Task-returning signature.
            await Task.CompletedTask;
        }
        catch (Exception ex)
        {
            logger.LogError(
                ex,
                "Failed to queue GDPR request {TrackingId} for customer {CustomerId}",
                request.TrackingId,
                request.CustomerId);
            // Rethrowing lets SubmitGdprRequestEndpoint turn a queuing failure into a 500
            // response.
            throw;
        }
    }
}
