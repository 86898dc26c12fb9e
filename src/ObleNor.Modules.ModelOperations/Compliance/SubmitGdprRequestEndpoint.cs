/*
 * Accepts a right-to-be-forgotten request by HTTP POST from the Compliance or Administrator roles
 * and answers 202 once the redaction job is queued. It creates the tracking ID, reads or creates a
 * correlation ID, and hands a ProcessGdprRequestCommand to the injected handler, which does the
 * queuing. The response reports the tracking ID and an estimate 24 hours after the request. If
 * queuing throws, the handler's rethrown exception is caught here and becomes a 500 response.
 */
using FastEndpoints;
using ObleNor.BuildingBlocks.Time;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Npgsql;

namespace ObleNor.Modules.ModelOperations.Compliance;

public class SubmitGdprRequestDto
{
    public Guid CustomerId { get; set; }
    public string Reason { get; set; } = "Right to be forgotten (GDPR Article 17)";
}

public class GdprRequestResponseDto
{
    public Guid GdprTrackingId { get; set; }
    public string Status { get; set; } = "IN_PROGRESS";
    public DateTime EstimatedCompletion { get; set; }
    public string Message { get; set; } = string.Empty;
}

public class SubmitGdprRequestEndpoint(
    ProcessGdprRequestHandler handler,
    IClock clock,
    ILogger<SubmitGdprRequestEndpoint> logger) : Endpoint<SubmitGdprRequestDto, GdprRequestResponseDto>
{
    public override void Configure()
    {
        Post("/compliance/gdpr-request");
        Roles("Compliance", "Administrator");
        Summary(x =>
        {
            x.Summary = "Submit GDPR Request";
            x.Description = "Submit right-to-be-forgotten request for customer data redaction";
        });
    }

    public override async Task HandleAsync(SubmitGdprRequestDto req, CancellationToken ct)
    {
        try
        {
            var trackingId = Guid.NewGuid();
            var now = clock.UtcNow.UtcDateTime;
            // Uses X-Correlation-ID only when the header exists and parses as a GUID. A missing or
            // malformed header gets a new GUID, so the queued job always carries one.
            var correlationId = HttpContext.Request.Headers.TryGetValue("X-Correlation-ID", out var corr)
                && Guid.TryParse(corr.ToString(), out var parsedCorrelationId)
                ? parsedCorrelationId
                : Guid.NewGuid();

            var command = new ProcessGdprRequestCommand
            {
                TrackingId = trackingId,
                CustomerId = req.CustomerId,
                RequestDate = now,
                Reason = req.Reason,
                CorrelationId = correlationId,
            };

            await handler.Handle(command, ct);

            // EstimatedCompletion is fixed at request time plus 24 hours; it is not derived from
            // the job's actual progress.
            var response = new GdprRequestResponseDto
            {
                GdprTrackingId = trackingId,
                Status = "IN_PROGRESS",
                EstimatedCompletion = now.AddHours(24),
                Message = $"GDPR request {trackingId} submitted. Redaction will complete within 24 hours.",
            };

            // 202 means the work is queued, not finished, and the tracking ID is the client's
            // handle for this request.
            await Send.ResponseAsync(response, 202, ct);

            logger.LogInformation(
                "GDPR request {TrackingId} submitted for customer {CustomerId}",
                trackingId,
                req.CustomerId);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to submit GDPR request for customer {CustomerId}", req.CustomerId);
            await Send.ResponseAsync(
                new GdprRequestResponseDto { Message = "Failed to submit request" },
                StatusCodes.Status500InternalServerError,
                ct);
        }
    }
}
