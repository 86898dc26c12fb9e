/*
 * Lists reconciliation mismatches for a date range. The endpoint resolves the range from optional
 * query parameters and loads reconciliation logs for it. It keeps only the entries flagged as
 * mismatches and maps them to MismatchDto items in one unpaged response.
 */
using FastEndpoints;
using ObleNor.BuildingBlocks.Time;

namespace ObleNor.Modules.ModelOperations.PortfolioReconciliation;

public class GetMismatchesResponse
{
    public List<MismatchDto> Items { get; set; } = new();
    public int Total { get; set; }
    public int Pages { get; set; }
}

public class MismatchDto
{
    public Guid Id { get; set; }
    public Guid TradeId { get; set; }
    public Guid HoldingId { get; set; }
    public string MismatchReason { get; set; }
    public int QuantityBefore { get; set; }
    public int QuantityAfter { get; set; }
    public decimal CostBasisDelta { get; set; }
    public DateTime DetectedAt { get; set; }
}

/// <summary>
/// GET /reconciliation/mismatches endpoint.
/// Retrieves detected mismatches from reconciliation processing.
/// </summary>
public class GetMismatchesEndpoint : EndpointWithoutRequest<GetMismatchesResponse>
{
    private readonly IReconciliationRepository _repository;
    /// <summary>
    /// Injected clock supplying the current instant for the default date range.
    /// </summary>
    private readonly IClock _clock;

    public GetMismatchesEndpoint(IReconciliationRepository repository, IClock clock)
    {
        _repository = repository ?? throw new ArgumentNullException(nameof(repository));
        _clock = clock ?? throw new ArgumentNullException(nameof(clock));
    }

    public override void Configure()
    {
        Get("/reconciliation/mismatches");
        Roles("Operations", "Administrator");
    }

    public override async Task HandleAsync(CancellationToken ct)
    {
        // One reading of the clock feeds both defaults, so the default window is exactly 30 days
        // wide.
        var now = _clock.UtcNow.UtcDateTime;

        // Default to last 30 days
        var dateFrom = HttpContext.Request.Query.TryGetValue("dateFrom", out var df)
            ? DateTime.Parse(df.ToString())
            : now.AddDays(-30);

        // Each bound is defaulted on its own, so with only dateFrom given, dateTo is still the
        // current time; a value that is present is parsed by DateTime.Parse using the server's
        // current culture.
        var dateTo = HttpContext.Request.Query.TryGetValue("dateTo", out var dt)
            ? DateTime.Parse(dt.ToString())
            : now;

        // The repository returns every log in the range, and mismatches are selected in memory
        // afterwards.
        var logs = await _repository.GetReconciliationLogsAsync(dateFrom, dateTo);

        // Filter for mismatches only
        var mismatches = logs.Where(l => l.MismatchDetected).ToList();

        // DetectedAt takes the log's ReconciledAt time, Total counts only the filtered mismatches,
        // and Pages is always 1.
        var response = new GetMismatchesResponse
        {
            Items = mismatches.ConvertAll(m => new MismatchDto
            {
                Id = m.Id,
                TradeId = m.TradeId,
                HoldingId = m.HoldingId,
                MismatchReason = m.MismatchReason,
                QuantityBefore = m.QuantityBefore,
                QuantityAfter = m.QuantityAfter,
                CostBasisDelta = m.CostBasisDelta,
                DetectedAt = m.ReconciledAt
            }),
            Total = mismatches.Count,
            Pages = 1
        };

        await Send.OkAsync(response, ct);
    }
}
