/*
 * Implements the connection factory over one shared NpgsqlDataSource. Each call returns an opened
 * connection that the caller owns and must dispose.
 */
using System.Data.Common;
using Npgsql;

namespace ObleNor.BuildingBlocks.Data;

public sealed class NpgsqlConnectionFactory : IDbConnectionFactory
{
    private readonly NpgsqlDataSource _dataSource;

    public NpgsqlConnectionFactory(NpgsqlDataSource dataSource) => _dataSource = dataSource;

    public async ValueTask<DbConnection> OpenAsync(CancellationToken cancellationToken = default)
        => await _dataSource.OpenConnectionAsync(cancellationToken);
}
