/*
 * Background job that carries out a customer's erasure request. It reads every pending retention
 * record through AuditSql and keeps only the customer's. It then redacts the details of each
 * linked audit event and finally marks the customer's retention records purged, all on the
 * injected connection. ProcessGdprRequestHandler queues it. Failures are logged with the tracking
 * ID and rethrown, so the job runner records the run as failed.
 */
using System.Data;
using Hangfire;
using Microsoft.Extensions.Logging;

namespace ObleNor.Modules.ModelOperations.Compliance;

public class GdprRedactionJob(
    IDbConnection db,
    AuditSql sql,
    ILogger<GdprRedactionJob> logger)
{
    public async Task ExecuteAsync(Guid gdprTrackingId, Guid customerId, Guid correlationId, CancellationToken ct)
    {
        try
        {
            logger.LogInformation(
                "Starting GDPR redaction for customer {CustomerId}, tracking {TrackingId}",
                customerId,
                gdprTrackingId);

            // Fetch pending retention items for this customer
            var pendingRetentions = await sql.GetPendingGdprRetentionsAsync(db, ct);
            // Filtering happens in memory after loading all pending records. A customer with none
            // gets no redaction calls but still reaches the purge step and logs a count of zero.
            var customerRetentions = pendingRetentions
                .Where(r => r.CustomerId == customerId)
                .ToList();

            // For each retention item: redact audit details
            foreach (var retention in customerRetentions)
            {
                await sql.RedactAuditEventDetailsAsync(db, retention.EventId, ct);
            }

            // Mark retention records as purged once their audit details are redacted
            await sql.MarkGdprPurgedAsync(db, customerId, ct);

            logger.LogInformation(
                "GDPR redaction completed for customer {CustomerId}: {RedactedRecords} audit events anonymized",
                customerId,
                customerRetentions.Count);
        }
        catch (Exception ex)
        {
            logger.LogError(
                ex,
                "GDPR redaction failed for customer {CustomerId}, tracking {TrackingId}",
                customerId,
                gdprTrackingId);
            throw;
        }
    }
}
