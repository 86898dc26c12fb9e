/*
 * Serves a paged, filtered read of the audit trail over HTTP GET, limited to the Compliance and
 * Administrator roles. Each request opens its own PostgreSQL connection from the OBLENOR_POSTGRES
 * environment variable. It passes the optional filters and paging values to
 * AuditSql.QueryAuditEventsAsync and maps the returned rows and total into DTOs. Any failure,
 * including a failed connection, is logged and answered with status 500 and an empty response
 * body.
 */
using FastEndpoints;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Npgsql;

namespace ObleNor.Modules.ModelOperations.Compliance;

public class QueryAuditEventsRequest
{
    public Guid? EntityId { get; set; }
    public string? EventType { get; set; }
    public DateTime? DateFrom { get; set; }
    public DateTime? DateTo { get; set; }
    public string? ActorEmail { get; set; }
    public int Skip { get; set; }
    /// <summary>
    /// Defaults to 50 rows when omitted, and Skip defaults to 0. Neither is range-checked here, so
    /// both reach the SQL layer exactly as sent.
    /// </summary>
    public int Take { get; set; } = 50;
}

public class AuditEventDto
{
    public Guid Id { get; set; }
    public string EventType { get; set; } = string.Empty;
    public string EntityType { get; set; } = string.Empty;
    public Guid EntityId { get; set; }
    public string ActorEmail { get; set; } = string.Empty;
    public string ActorRole { get; set; }
    public DateTime EventAt { get; set; }
    public string Result { get; set; } = string.Empty;
    public Dictionary<string, object>? Details { get; set; }
    public string[]? EvidenceLinks { get; set; }
    public DateTime PublishedAt { get; set; }
    public Guid CorrelationId { get; set; }
}

public class QueryAuditEventsResponse
{
    public List<AuditEventDto> Items { get; set; } = [];
    /// <summary>
    /// Filled from the second value AuditSql returns alongside the page of rows.
    /// </summary>
    public int Total { get; set; }
    public int Skip { get; set; }
    public int Take { get; set; }
    /// <summary>
    /// Ceiling division of Total by Take. For example, Total 101 with Take 50 gives (101+49)/50 = 3
    /// pages. A Take of 0 or less yields 0 instead of dividing by zero.
    /// </summary>
    public int Pages => Take > 0 ? (Total + Take - 1) / Take : 0;
}

public class QueryAuditEventsEndpoint(
    AuditSql sql,
    ILogger<QueryAuditEventsEndpoint> logger) : Endpoint<QueryAuditEventsRequest, QueryAuditEventsResponse>
{
    public override void Configure()
    {
        Get("/audit/events");
        Roles("Compliance", "Administrator");
        Summary(x =>
        {
            x.Summary = "Query Audit Events";
            x.Description = "Query immutable audit trail with optional filters";
        });
    }

    public override async Task HandleAsync(QueryAuditEventsRequest req, CancellationToken ct)
    {
        try
        {
            // The using declaration disposes the connection when HandleAsync exits, whether it
            // succeeds or throws.
            using var db = new NpgsqlConnection(Environment.GetEnvironmentVariable("OBLENOR_POSTGRES"));
            db.Open();

            var (events, total) = await sql.QueryAuditEventsAsync(
                db,
                req.EntityId,
                req.EventType,
                req.DateFrom,
                req.DateTo,
                req.ActorEmail,
                req.Skip,
                req.Take,
                ct);

            // Skip and Take echo the request, so a client can compute the next page from the
            // response alone.
            var response = new QueryAuditEventsResponse
            {
                Items = events.Select(e => new AuditEventDto
                {
                    Id = e.Id,
                    EventType = e.EventType,
                    EntityType = e.EntityType,
                    EntityId = e.EntityId,
                    ActorEmail = e.ActorEmail,
                    ActorRole = e.ActorRole,
                    EventAt = e.EventAt,
                    Result = e.Result,
                    Details = e.Details,
                    EvidenceLinks = e.EvidenceLinks,
                    PublishedAt = e.PublishedAt,
                    CorrelationId = e.CorrelationId,
                }).ToList(),
                Total = total,
                Skip = req.Skip,
                Take = req.Take,
            };

            await Send.OkAsync(response, ct);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to query audit events");
            // The client gets only the status code, with every response property at its default
            // value; the exception detail goes to the log.
            await SendInternalErrorResponse(ct);
        }
    }

    private async Task SendInternalErrorResponse(CancellationToken ct)
    {
        await Send.ResponseAsync(new QueryAuditEventsResponse(), StatusCodes.Status500InternalServerError, ct);
    }
}
