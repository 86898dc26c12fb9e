/*
 * Declares adding an outbox message through the caller's connection and transaction, not a
 * separate one.
 */
using System.Data.Common;
using Dapper;

namespace ObleNor.BuildingBlocks.Reliability;

public interface IOutboxWriter
{
    Task AddAsync(
        DbConnection connection,
        DbTransaction transaction,
        OutboxMessage message,
        CancellationToken cancellationToken);
}
