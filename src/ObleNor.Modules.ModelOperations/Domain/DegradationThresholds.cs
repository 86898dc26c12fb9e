namespace ObleNor.Modules.ModelOperations.Domain
{
    /// <summary>
    /// Represents a degradation threshold with window timing alerts
    /// Supports 2-minute warning and 5-minute critical alerts
    /// </summary>
    public record AlertThreshold(
        string ThresholdType,
        string ThresholdName,              // Human-readable name
        decimal ThresholdValue,            // Value that triggers alert
        int WarnAtMinutes = 2,             // Warn at 2 minutes
        int CriticalAtMinutes = 5);        // Critical at 5 minutes

    /// <summary>
    /// Result of evaluating a measurement against threshold
    /// </summary>
    public record AlertEvaluationResult(
        bool ThresholdBreached,            // Did we exceed threshold?
        string ThresholdType,              // Which threshold?
        string ThresholdName,
        decimal CurrentValue,              // Current measured value
        decimal Threshold,                 // What was the threshold?
        decimal Deviation,                 // How much above/below threshold?
        string Message);                   // Human-readable result

    /// <summary>
    /// Alert status information
    /// </summary>
    public record AlertStatus(
        Guid AlertId,
        string ThresholdType,
        AlertSeverity Severity,
        DateTime TriggeredAt,              // When did threshold breach?
        DateTime? WarnedAt,                // When did 2-min warning trigger?
        DateTime? CriticalAt,              // When did 5-min critical turn on?
        int MinutesElapsed,                // How long since threshold exceeded?
        string Message);
}
