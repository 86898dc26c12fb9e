namespace ObleNor.Modules.ModelOperations.ShadowRun.Events;

/// <summary>
/// Domain event published by a shadow-run worker when a shadow-run completes
/// successfully (status = Completed). Carries gate summary scalars and Sharpe
/// ratio so downstream handlers can react without an additional dataset lookup.
///
/// <para>
/// Idempotency key pattern: <c>$"{RunId}#1"</c> — version 1 is the first
/// publication of this event type for this shadow-run.
/// </para>
/// </summary>
public sealed record ShadowRunCompletedEvent(
    Guid RunId,
    Guid ModelId,
    Guid CorrelationId,
    DateOnly WindowStartDate,
    DateOnly WindowEndDate,
    bool AllGatesPassed,
    decimal TotalReturn,
    decimal SharpeRatio,
    decimal ProbOfBacktestOverfit,
    decimal DailySharePercentile,
    string? ErrorMessage,
    DateTime CompletedAt)
{
    // ── Versioning: add-only, never mutate existing fields ─────────────────
    // Version 1 is the initial shape — do not change field names or order above.

    /// <summary>
    /// Idempotency key for this event instance.
    /// Format: <c>{RunId}#1</c> — version 1 = first publication of this event type
    /// for this specific shadow-run.
    /// </summary>
    public string IdempotencyKey => $"{RunId}#1";
}
