/*
 * Asks each sell policy in a fixed order and returns the first decision produced, with the trace
 * of every policy consulted so far attached. If no policy decides, it returns the hold result with
 * the full trace.
 */
namespace ObleNor.Modules.SignalEngine.Domain;

public sealed class SellPolicyChain
{
    private readonly ISellPolicy[] _policies;

    public SellPolicyChain(IEnumerable<ISellPolicy> policies)
    {
        // Highest priority first, with ties broken by ordinal PolicyId, so the order does not
        // depend on how the policies were supplied.
        _policies = policies
            .OrderByDescending(x => x.Priority)
            .ThenBy(x => x.PolicyId, StringComparer.Ordinal)
            .ToArray();
    }

    public SellDecision Evaluate(SellDecisionInput input)
    {
        // Invalid input throws before any policy runs.
        input.EnsureValid();
        var trace = new List<PolicyTraceEntry>(_policies.Length);

        foreach (var policy in _policies)
        {
            var result = policy.Evaluate(input);
            trace.Add(result.Trace);

            if (result.Decision is not null)
                return result.Decision with { PolicyTrace = trace.AsReadOnly() };
        }

        return SellDecision.Hold(input, trace.AsReadOnly());
    }
}
