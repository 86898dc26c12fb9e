namespace ObleNor.Modules.SignalEngine.Features.GenerateSellDecision;

/// <summary>
/// Asks for the sell decision of one position lot as of a time; the idempotency key makes a
/// repeated request answer the stored decision.
/// </summary>
public sealed record Request(
    Guid PositionLotId,
    DateTimeOffset AsOf,
    string IdempotencyKey,
    string? CorrelationId);
