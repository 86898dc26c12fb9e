/*
 * Finds, for one scope at a given moment, the latest registered model version in an allowed
 * lifecycle state and pairs it with the newest approved dataset manifest frozen by that moment. A
 * single SQL query does the whole lookup, and the reader maps the flat result row into an
 * ApprovedModelContext with a VersionSet.
 */
using System.Data.Common;
using Dapper;
using ObleNor.BuildingBlocks.Data;
using ObleNor.BuildingBlocks.Versioning;
using ObleNor.Modules.ModelOperations.Application;

namespace ObleNor.Modules.ModelOperations.Infrastructure;

public sealed class DapperApprovedModelContextReader(IDbConnectionFactory connectionFactory) : IApprovedModelContextReader
{
    /// <summary>
    /// The lateral subquery picks at most one manifest per model row. Because it is joined "on
    /// true", a model version with no approved manifest frozen by AsOf yields no row at all.
    /// </summary>
    private const string Sql = """
select mv.scope_key as ScopeKey,
       mv.model_version as ModelVersion,
       mv.config_version as ConfigVersion,
       mv.code_sha as CodeSha,
       mv.contract_version as ContractVersion,
       mv.lifecycle_state as LifecycleState,
       mv.effective_at as EffectiveAt,
       dm.dataset_id as DatasetId,
       dm.content_hash as DataHash
from governance.model_version_registry mv
join lateral (
    select dataset_id, content_hash
    from evaluation.dataset_manifest
    where scope_key = mv.scope_key
      and status = 'APPROVED'
      and frozen_at <= @AsOf
    order by frozen_at desc
    limit 1
) dm on true
where mv.scope_key = @ScopeKey
  and mv.lifecycle_state in ('RESEARCH', 'CHALLENGER', 'SHADOW', 'CANDIDATE', 'APPROVED')
  and mv.effective_at <= @AsOf
order by mv.effective_at desc
limit 1;
""";

    public async Task<ApprovedModelContext?> ReadAsync(string scopeKey, DateTimeOffset asOf, CancellationToken cancellationToken)
    {
        var connection = await connectionFactory.OpenAsync(cancellationToken);
        // The connection is disposed when the method returns.
        await using var _ = connection;
        var row = await connection.QuerySingleOrDefaultAsync<Row>(new CommandDefinition(Sql, new { ScopeKey = scopeKey, AsOf = asOf }, cancellationToken: cancellationToken));
        // Returns null when no model version or no matching manifest satisfies the filters.
        return row is null ? null : new ApprovedModelContext(row.ScopeKey, new VersionSet(row.DatasetId, row.DataHash, row.ModelVersion, row.ConfigVersion, row.CodeSha, row.ContractVersion), row.LifecycleState, row.EffectiveAt);
    }

    private sealed record Row(string ScopeKey, string ModelVersion, string ConfigVersion, string CodeSha, string ContractVersion, string LifecycleState, DateTimeOffset EffectiveAt, string DatasetId, string DataHash);
}
