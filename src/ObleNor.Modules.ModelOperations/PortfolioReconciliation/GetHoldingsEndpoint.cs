/*
 * Serves open holdings over HTTP: the endpoint reads every open holding from the reconciliation
 * repository, copies each into a HoldingDto and returns them all in one unpaged response.
 */
using FastEndpoints;

namespace ObleNor.Modules.ModelOperations.PortfolioReconciliation;

public class GetHoldingsResponse
{
    public List<HoldingDto> Items { get; set; } = new();
    public int Total { get; set; }
    public int Pages { get; set; }
}

public class HoldingDto
{
    public Guid Id { get; set; }
    public Guid SecurityId { get; set; }
    public int Quantity { get; set; }
    public decimal WeightedAvgCost { get; set; }
    public decimal TotalCostBasis { get; set; }
    public decimal? MarketValue { get; set; }
    public decimal? UnrealizedGainLoss { get; set; }
    public DateTime UpdatedAt { get; set; }
    public Guid CorrelationId { get; set; }
}

/// <summary>
/// GET /reconciliation/holdings endpoint.
/// Retrieves open holdings from the portfolio ledger.
/// </summary>
public class GetHoldingsEndpoint : EndpointWithoutRequest<GetHoldingsResponse>
{
    /// <summary>
    /// Repository injected through the constructor; a null one is rejected at construction time, so
    /// HandleAsync can use it without checks.
    /// </summary>
    private readonly IReconciliationRepository _repository;

    public GetHoldingsEndpoint(IReconciliationRepository repository)
    {
        _repository = repository ?? throw new ArgumentNullException(nameof(repository));
    }

    public override void Configure()
    {
        Get("/reconciliation/holdings");
        // FastEndpoints admits only callers holding one of these two roles.
        Roles("Operations", "Administrator");
    }

    public override async Task HandleAsync(CancellationToken ct)
    {
        // No filter or paging arguments are passed, so the whole open set is loaded in one call.
        var holdings = await _repository.GetOpenHoldingsAsync();

        // Total equals the number of holdings loaded and Pages stays 1 because the list is never
        // split; MarketValue and UnrealizedGainLoss pass through as nullable values, unchanged.
        var response = new GetHoldingsResponse
        {
            Items = holdings.ConvertAll(h => new HoldingDto
            {
                Id = h.Id,
                SecurityId = h.SecurityId,
                Quantity = h.Quantity,
                WeightedAvgCost = h.WeightedAvgCost,
                TotalCostBasis = h.TotalCostBasis,
                MarketValue = h.MarketValue,
                UnrealizedGainLoss = h.UnrealizedGainLoss,
                UpdatedAt = h.UpdatedAt,
                CorrelationId = h.CorrelationId
            }),
            Total = holdings.Count,
            Pages = 1
        };

        await Send.OkAsync(response, ct);
    }
}
