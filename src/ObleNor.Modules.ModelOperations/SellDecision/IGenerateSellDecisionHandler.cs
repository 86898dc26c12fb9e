namespace ObleNor.Modules.ModelOperations.SellDecision;

/// <summary>
/// Handler for generating a sell decision for a held position
/// </summary>
public interface IGenerateSellDecisionHandler
{
    /// <summary>
    /// Generates a sell decision with priority ranking and sequential gate validation
    /// </summary>
    Task<CreateSellDecisionResponse> HandleAsync(
        CreateSellDecisionRequest request,
        Guid correlationId,
        string userId,
        CancellationToken ct);
}
