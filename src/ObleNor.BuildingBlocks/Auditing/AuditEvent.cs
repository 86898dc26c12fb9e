/*
 * Holds one audit entry as an immutable record: a JSON payload string with a separate hash string,
 * and an optional Guid that can reference another audit event.
 */
namespace ObleNor.BuildingBlocks.Auditing;

public sealed record AuditEvent(
    Guid AuditEventId,
    string EntityType,
    string EntityId,
    string EventType,
    string? ActorId,
    string CorrelationId,
    string PayloadJson,
    string PayloadHash,
    Guid? CorrectsAuditEventId,
    DateTimeOffset OccurredAt);
