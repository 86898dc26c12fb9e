/*
 * Looks up an approved sell context for a lot, or returns null.
 */
namespace ObleNor.Modules.SignalEngine.Application;

public interface ISellDecisionContextReader
{
    Task<SellDecisionContext?> GetApprovedAsync(Guid positionLotId, DateTimeOffset asOf, CancellationToken cancellationToken);
}
