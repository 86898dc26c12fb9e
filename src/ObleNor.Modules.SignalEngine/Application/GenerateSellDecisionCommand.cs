/*
 * Carries one position lot, a point in time, an idempotency key and an optional correlation id.
 */
namespace ObleNor.Modules.SignalEngine.Application;

public sealed record GenerateSellDecisionCommand(
    Guid PositionLotId,
    DateTimeOffset AsOf,
    string IdempotencyKey,
    string? CorrelationId);
