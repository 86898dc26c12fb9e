/*
 * Declares an inbox check that runs in the caller's connection and transaction, keyed by consumer
 * and message id, returning a boolean.
 */
using System.Data.Common;
using Dapper;

namespace ObleNor.BuildingBlocks.Reliability;

public interface IInboxStore
{
    Task<bool> TryBeginAsync(
        DbConnection connection,
        DbTransaction transaction,
        string consumer,
        Guid messageId,
        string payloadHash,
        DateTimeOffset receivedAt,
        CancellationToken cancellationToken);
}
