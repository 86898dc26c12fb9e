/*
 * Holds the fixed identifiers, priorities and numeric parameters of the sell policies, plus a
 * definition list pairing each policy id with its priority and whether it may sell below the
 * strategic core floor. The priorities are distinct and fall from hard impairment (1000) to
 * opportunity cost (500). Because SellPolicyChain consults higher priorities first, policies
 * carrying these values run in that order.
 */
namespace ObleNor.Modules.SignalEngine.Domain;

public static class SellPolicyContract
{
    public const string ContractVersion = "sell-policy.v1";
    public const string DecisionContractVersion = "sell-decision.v2";
    public const int PolicyTraceSchemaVersion = 2;

    public const string HardImpairmentPolicyId = "ALG-SELL-001";
    public const string PortfolioSurvivalPolicyId = "ALG-SELL-PORT-001";
    public const string GapFloorBreachPolicyId = "ALG-SELL-002";
    public const string TwoCloseFloorBreachPolicyId = "ALG-SELL-003";
    public const string ConcentrationLiquidityPolicyId = "ALG-SELL-004";
    public const string OpportunityCostPolicyId = "ALG-SELL-005";

    /// <summary>
    /// Changing a value here changes which policy SellPolicyChain asks first, and so which decision
    /// wins.
    /// </summary>
    public const int HardImpairmentPriority = 1000;
    public const int PortfolioSurvivalPriority = 900;
    public const int GapFloorBreachPriority = 800;
    public const int TwoCloseFloorBreachPriority = 700;
    public const int ConcentrationLiquidityPriority = 600;
    public const int OpportunityCostPriority = 500;

    public const int TwoCloseBreachCount = 2;
    /// <summary>
    /// Sell ratios are fractions of the lot, on the same scale as sellRatioOfLot. For example, 0.40
    /// of a lot weighing 0.10 of the portfolio removes 0.04 of portfolio weight.
    /// </summary>
    public const decimal HardImpairmentSellRatioOfLot = 1.00m;
    public const decimal GapFloorAtrThreshold = 1.50m;
    public const decimal GapFloorSellRatioOfLot = 0.40m;
    public const decimal TwoCloseSellRatioOfLot = 0.20m;
    /// <summary>
    /// These bound the opportunity-cost sell ratio to the range 0.10 to 0.25 of the lot.
    /// </summary>
    public const decimal OpportunityMinimumSellRatioOfLot = 0.10m;
    public const decimal OpportunityMaximumSellRatioOfLot = 0.25m;

    /// <summary>
    /// Listed in descending priority. Only the first two entries, hard impairment and portfolio
    /// survival, may cut below the strategic core floor.
    /// </summary>
    public static IReadOnlyList<SellPolicyDefinition> Definitions { get; } =
    [
        new(HardImpairmentPolicyId, HardImpairmentPriority, MayCrossStrategicCore: true),
        new(PortfolioSurvivalPolicyId, PortfolioSurvivalPriority, MayCrossStrategicCore: true),
        new(GapFloorBreachPolicyId, GapFloorBreachPriority, MayCrossStrategicCore: false),
        new(TwoCloseFloorBreachPolicyId, TwoCloseFloorBreachPriority, MayCrossStrategicCore: false),
        new(ConcentrationLiquidityPolicyId, ConcentrationLiquidityPriority, MayCrossStrategicCore: false),
        new(OpportunityCostPolicyId, OpportunityCostPriority, MayCrossStrategicCore: false)
    ];
}

public sealed record SellPolicyDefinition(string PolicyId, int Priority, bool MayCrossStrategicCore);
