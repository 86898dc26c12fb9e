namespace ObleNor.Modules.ModelOperations.Domain
{
    /// <summary>
    /// Record type for alert escalation decision
    /// </summary>
    public record AlertEscalationDecision(
        bool ShouldEscalate,
        AlertSeverity FromSeverity,
        AlertSeverity ToSeverity,
        string Reason);
}
