/*
 * Immutable outbox entry holding a schema-versioned JSON payload with its hash and correlation id.
 */
using System;

namespace ObleNor.BuildingBlocks.Reliability;

public sealed record OutboxMessage(
    Guid MessageId,
    string EventType,
    int SchemaVersion,
    string PayloadJson,
    string CorrelationId,
    DateTimeOffset OccurredAt,
    string PayloadHash);
