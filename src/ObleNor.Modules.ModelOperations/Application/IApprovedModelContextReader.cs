/*
 * Contract that reads an ApprovedModelContext for a scope key as of a given time.
 */
using ObleNor.Modules.ModelOperations.Domain;

namespace ObleNor.Modules.ModelOperations.Application;

public interface IApprovedModelContextReader
{
    Task<ApprovedModelContext> ReadAsync(
        string scopeKey,
        DateTimeOffset asOf,
        CancellationToken cancellationToken);
}
