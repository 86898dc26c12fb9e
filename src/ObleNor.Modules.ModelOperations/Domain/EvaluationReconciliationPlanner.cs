/*
 * Assigns one reconciliation action to each required evaluation window, based on the facts
 * supplied for it. Facts are grouped by trading-day count. Each required window is then tested in
 * priority order: missing, then duplicate, then revision change, then matured but unevaluated, and
 * otherwise no action.
 */
namespace ObleNor.Modules.ModelOperations.Domain;

public static class EvaluationReconciliationPlanner
{
    private static readonly int[] RequiredWindows = [1, 5, 20, 63, 126, 252];
    public static IReadOnlyDictionary<int, EvaluationReconciliationAction> Plan(IEnumerable<EvaluationWindowFact> facts)
    {
        var byWindow = facts.GroupBy(x => x.TradingDays)
            .ToDictionary(x => x.Key, x => x.ToArray());
        Dictionary<int, EvaluationReconciliationAction> actions = [];
        foreach (var window in RequiredWindows)
        {
            // Facts whose window is not in the required list are never read.
            if (!byWindow.TryGetValue(window, out var rows) || rows.Length == 0)
            {
                actions[window] = EvaluationReconciliationAction.PlanMissing;
                continue;
            }
            // Two facts for window 20, or one flagged Duplicate, quarantine it before any revision
            // check.
            if (rows.Length > 1 || rows.Any(x => x.Duplicate))
            {
                actions[window] = EvaluationReconciliationAction.QuarantineDuplicate;
                continue;
            }
            var row = rows[0];
            // A revision change outranks a late hold, even when the row is also matured and
            // unevaluated.
            if (row.SourceRevisionChanged)
            {
                actions[window] = EvaluationReconciliationAction.RecalculateRevision;
            }
            else if (row.Matured && !row.Evaluated)
            {
                actions[window] = EvaluationReconciliationAction.BusinessHoldLate;
            }
            else
            {
                actions[window] = EvaluationReconciliationAction.None;
            }
        }
        return actions;
    }
}
