-- ObleNor schema: plain PostgreSQL DDL, safe to apply again.

-- Building blocks: outbox and inbox
CREATE SCHEMA IF NOT EXISTS building_blocks;

CREATE TABLE IF NOT EXISTS building_blocks.outbox_message (
    message_id      uuid PRIMARY KEY,
    event_type      text NOT NULL,
    schema_version  int4 NOT NULL,
    payload_json    jsonb NOT NULL,
    correlation_id  text,
    occurred_at     timestamptz NOT NULL,
    payload_hash    text NOT NULL,
    attempt         int4 NOT NULL DEFAULT 0,
    published_at    timestamptz
);

CREATE TABLE IF NOT EXISTS building_blocks.inbox_message (
    consumer      text NOT NULL,
    message_id    uuid NOT NULL,
    received_at   timestamptz NOT NULL,
    payload_hash  text NOT NULL,
    PRIMARY KEY (consumer, message_id)
);

-- Observability
CREATE SCHEMA IF NOT EXISTS observability;

CREATE TABLE IF NOT EXISTS observability.batch_sla_metrics (
    id                bigserial PRIMARY KEY,
    status            text NOT NULL,
    duration_seconds  float8,
    completed_at      timestamptz NOT NULL,
    published_at      timestamptz NOT NULL DEFAULT now()
);

CREATE TABLE IF NOT EXISTS observability.data_quality_quarantine (
    id                 bigserial PRIMARY KEY,
    reason             text,
    resolution_status  text,
    quarantined_at     timestamptz NOT NULL,
    published_at       timestamptz NOT NULL DEFAULT now()
);

-- Compliance
CREATE SCHEMA IF NOT EXISTS compliance;

CREATE TABLE IF NOT EXISTS compliance.operation_audit_trail (
    id              bigserial PRIMARY KEY,
    event_type      text NOT NULL,
    correlation_id  uuid,
    entity_type     text,
    entity_id       uuid,
    details         jsonb,
    detected_at     timestamptz NOT NULL,
    resolved_at     timestamptz,
    published_at    timestamptz NOT NULL DEFAULT now(),
    -- a redelivered outbox event repeats all of these
    UNIQUE (event_type, entity_id, correlation_id, detected_at)
);
