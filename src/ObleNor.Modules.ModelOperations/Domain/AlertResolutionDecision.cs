namespace ObleNor.Modules.ModelOperations.Domain
{
    /// <summary>
    /// Record type for alert resolution decision
    /// </summary>
    public record AlertResolutionDecision(
        bool ShouldResolve,
        string ResolutionType,  // threshold_back_to_safe
        string Reason);
}
