/*
 * Abstracts getting an already opened database connection from a provider.
 */
using System.Data.Common;

namespace ObleNor.BuildingBlocks.Data;

public interface IDbConnectionFactory
{
    ValueTask<DbConnection> OpenAsync(CancellationToken cancellationToken = default);
}
