using Dapper;
using ObleNor.BuildingBlocks.Data;
using ObleNor.Modules.SignalEngine.Application;

namespace ObleNor.Modules.SignalEngine.Infrastructure;

/// <summary>
/// Reads the newest approved sell-decision context of a lot whose as-of time is at or before the
/// asked time.
/// </summary>
public sealed class DapperSellDecisionContextReader(IDbConnectionFactory connectionFactory) : ISellDecisionContextReader
{
    /// <summary>
    /// Columns are listed in the order of SellDecisionContext's parameters, which Dapper fills by
    /// position.
    /// </summary>
    private const string Sql = """
select context_id, position_lot_id, cycle_id, evidence_id, dataset_id, model_version,
       config_version, code_sha, as_of, published_at_cutoff, current_security_portfolio_weight,
       current_lot_portfolio_weight, strategic_core_floor_weight, hard_impairment_approved,
       capital_floor_breached, survival_sell_ratio_of_lot, gap_below_floor_atr,
       consecutive_close_breaches, cooldown_satisfied, concentration_sell_ratio_of_lot,
       opportunity_edge_lower_bound, opportunity_sell_ratio_of_lot, quality_status, content_hash
from signal_engine.sell_decision_context
where position_lot_id = @PositionLotId
  and quality_status = 'APPROVED'
  and as_of <= @AsOf
order by as_of desc
limit 1;
""";

    public async Task<SellDecisionContext?> GetApprovedAsync(Guid positionLotId, DateTimeOffset asOf, CancellationToken cancellationToken)
    {
        await using var connection = await connectionFactory.OpenAsync(cancellationToken);
        return await connection.QuerySingleOrDefaultAsync<SellDecisionContext>(new CommandDefinition(
            Sql, new { PositionLotId = positionLotId, AsOf = asOf }, cancellationToken: cancellationToken));
    }
}
