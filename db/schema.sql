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

-- Model operations: approved contexts, schedules and operation requests
CREATE SCHEMA IF NOT EXISTS governance;
CREATE SCHEMA IF NOT EXISTS evaluation;

CREATE TABLE IF NOT EXISTS governance.model_version_registry (
    scope_key         text NOT NULL,
    model_version     text NOT NULL,
    config_version    text NOT NULL,
    code_sha          text NOT NULL,
    contract_version  text NOT NULL,
    lifecycle_state   text NOT NULL,
    effective_at      timestamptz NOT NULL,
    PRIMARY KEY (scope_key, model_version)
);

CREATE TABLE IF NOT EXISTS evaluation.dataset_manifest (
    dataset_id    text PRIMARY KEY,
    scope_key     text NOT NULL,
    content_hash  text NOT NULL,
    status        text NOT NULL,
    frozen_at     timestamptz NOT NULL
);

CREATE TABLE IF NOT EXISTS evaluation.model_operation_schedule (
    schedule_id             uuid PRIMARY KEY,
    operation_code          text NOT NULL,
    scope_key               text NOT NULL,
    cadence                 text NOT NULL,
    automation_mode         text NOT NULL,
    queue_name              text NOT NULL,
    schedule_version        int4 NOT NULL DEFAULT 1,
    catch_up_policy         text NOT NULL,
    max_catch_up            int4 NOT NULL DEFAULT 0,
    enabled                 boolean NOT NULL DEFAULT true,
    next_due_at             timestamptz NOT NULL,
    lease_owner             text,
    lease_until             timestamptz,
    dispatch_revision       int8 NOT NULL DEFAULT 0,
    last_dispatched_at      timestamptz,
    last_background_job_id  text,
    last_error_code         text,
    updated_at              timestamptz NOT NULL DEFAULT now()
);

CREATE TABLE IF NOT EXISTS evaluation.model_operation_request (
    request_id        uuid PRIMARY KEY,
    schedule_id       uuid NOT NULL,
    operation_code    text NOT NULL,
    scope_key         text NOT NULL,
    automation_mode   text NOT NULL,
    idempotency_key   text NOT NULL UNIQUE,
    dataset_id        text NOT NULL,
    data_hash         text NOT NULL,
    model_version     text NOT NULL,
    config_version    text NOT NULL,
    code_sha          text NOT NULL,
    contract_version  text NOT NULL,
    lifecycle_state   text NOT NULL,
    correlation_id    text NOT NULL,
    status            text NOT NULL,
    requested_at      timestamptz NOT NULL
);

CREATE TABLE IF NOT EXISTS evaluation.model_operation_status_event (
    event_id        uuid PRIMARY KEY,
    request_id      uuid NOT NULL REFERENCES evaluation.model_operation_request (request_id),
    from_status     text,
    to_status       text NOT NULL,
    reason_code     text,
    payload_hash    text NOT NULL,
    actor_type      text NOT NULL,
    correlation_id  text NOT NULL,
    occurred_at     timestamptz NOT NULL
);

-- Approval workflow
CREATE SCHEMA IF NOT EXISTS model_operations;

CREATE TABLE IF NOT EXISTS model_operations.approval_proposals (
    id              uuid PRIMARY KEY,
    model_id        uuid NOT NULL,
    status          text NOT NULL,
    created_by      text NOT NULL,
    created_at      timestamptz NOT NULL,
    justification   text NOT NULL,
    effective_at    date NOT NULL,
    proposed_at     timestamptz,
    approved_by     text,
    approved_at     timestamptz,
    approval_notes  text,
    activated_by    text,
    activated_at    timestamptz,
    published_at    timestamptz NOT NULL,
    revision        int4 NOT NULL,
    correlation_id  uuid NOT NULL
);

CREATE TABLE IF NOT EXISTS model_operations.approval_evidence (
    id                    uuid PRIMARY KEY,
    approval_proposal_id  uuid NOT NULL REFERENCES model_operations.approval_proposals (id),
    evidence_type         text NOT NULL,
    evidence_url          text NOT NULL,
    reviewer_comment      text,
    published_at          timestamptz NOT NULL,
    correlation_id        uuid NOT NULL
);

CREATE TABLE IF NOT EXISTS model_operations.approval_events (
    id                    uuid PRIMARY KEY,
    approval_proposal_id  uuid NOT NULL REFERENCES model_operations.approval_proposals (id),
    event_type            text NOT NULL,
    actor_email           text NOT NULL,
    event_at              timestamptz NOT NULL,
    details               jsonb NOT NULL,
    published_at          timestamptz NOT NULL,
    correlation_id        uuid NOT NULL
);

-- Trades and sell decisions
CREATE TABLE IF NOT EXISTS model_operations.trades (
    id                    uuid PRIMARY KEY,
    sell_decision_id      uuid NOT NULL,
    kis_order_id          text,
    status                text NOT NULL,
    quantity              int4 NOT NULL,
    executed_quantity     int4,
    unit_price            numeric,
    total_amount          numeric,
    commission            numeric,
    net_proceeds          numeric,
    error_message         text,
    kis_response          jsonb,
    execution_timestamp   timestamptz,
    settlement_timestamp  timestamptz,
    published_at          timestamptz NOT NULL,
    correlation_id        uuid NOT NULL,
    revision              int4 NOT NULL
);

CREATE TABLE IF NOT EXISTS model_operations.trade_status_history (
    id               uuid PRIMARY KEY,
    trade_id         uuid NOT NULL REFERENCES model_operations.trades (id),
    old_status       text,
    new_status       text NOT NULL,
    transitioned_at  timestamptz NOT NULL,
    kis_response     jsonb,
    error_message    text,
    published_at     timestamptz NOT NULL,
    correlation_id   uuid NOT NULL
);

CREATE TABLE IF NOT EXISTS model_operations.sell_decisions (
    id                     uuid PRIMARY KEY,
    model_id               uuid NOT NULL,
    status                 text NOT NULL,
    pbo_score              numeric,
    dsr_metric             numeric,
    oos_performance        jsonb,
    sell_priority          int4,
    target_quantity        int4,
    target_price           numeric,
    approval_id            uuid,
    execution_id           uuid,
    created_at             timestamptz NOT NULL,
    created_by             text NOT NULL,
    created_justification  text NOT NULL,
    published_at           timestamptz NOT NULL,
    correlation_id         uuid NOT NULL,
    revision               int4 NOT NULL
);

CREATE TABLE IF NOT EXISTS model_operations.sell_decision_evidence (
    id               uuid PRIMARY KEY,
    decision_id      uuid NOT NULL REFERENCES model_operations.sell_decisions (id),
    evidence_type    text NOT NULL,
    evidence_url     text NOT NULL,
    validated_at     timestamptz,
    validator_email  text NOT NULL,
    comments         text NOT NULL,
    published_at     timestamptz NOT NULL,
    correlation_id   uuid NOT NULL
);

-- Portfolio reconciliation
CREATE SCHEMA IF NOT EXISTS portfolio_management;

CREATE TABLE IF NOT EXISTS portfolio_management.holdings (
    id                    uuid PRIMARY KEY,
    security_id           uuid NOT NULL,
    quantity              int4 NOT NULL,
    weighted_avg_cost     numeric NOT NULL,
    total_cost_basis      numeric NOT NULL,
    market_value          numeric,
    unrealized_gain_loss  numeric,
    updated_at            timestamptz NOT NULL,
    published_at          timestamptz NOT NULL,
    correlation_id        uuid NOT NULL,
    revision              int4 NOT NULL
);

CREATE TABLE IF NOT EXISTS portfolio_management.reconciliation_logs (
    id                          uuid PRIMARY KEY,
    trade_id                    uuid NOT NULL,
    holding_id                  uuid NOT NULL,
    quantity_before             int4 NOT NULL,
    quantity_after              int4 NOT NULL,
    cost_basis_delta            numeric NOT NULL,
    unrealized_gain_loss_delta  numeric NOT NULL,
    mismatch_detected           boolean NOT NULL,
    mismatch_reason             text,
    reconciled_at               timestamptz NOT NULL,
    published_at                timestamptz NOT NULL,
    correlation_id              uuid NOT NULL
);

-- Compliance: audit events and GDPR retention
CREATE TABLE IF NOT EXISTS compliance.audit_events (
    id              uuid PRIMARY KEY,
    event_type      text NOT NULL,
    entity_type     text NOT NULL,
    entity_id       uuid NOT NULL,
    actor_email     text NOT NULL,
    actor_role      text,
    event_at        timestamptz NOT NULL,
    result          text NOT NULL,
    error_message   text,
    details         jsonb,
    evidence_links  text[],
    ip_address      inet,
    user_agent      text,
    published_at    timestamptz NOT NULL,
    correlation_id  uuid NOT NULL,
    revision        int4 NOT NULL
);

CREATE TABLE IF NOT EXISTS compliance.gdpr_retention (
    id                 uuid PRIMARY KEY,
    event_id           uuid NOT NULL REFERENCES compliance.audit_events (id),
    customer_id        uuid,
    data_categories    text[] NOT NULL,
    retention_ends_at  timestamptz NOT NULL,
    purge_status       text NOT NULL,
    purged_at          timestamptz,
    exception_reason   text,
    published_at       timestamptz NOT NULL,
    revision           int4 NOT NULL
);

-- Signal engine
CREATE SCHEMA IF NOT EXISTS signal_engine;

-- One row of sell-decision facts per lot and as-of time; quality_status 'APPROVED' marks a
-- context the engine may decide on.
CREATE TABLE IF NOT EXISTS signal_engine.sell_decision_context (
    context_id                         uuid PRIMARY KEY,
    position_lot_id                    uuid NOT NULL,
    cycle_id                           uuid NOT NULL,
    evidence_id                        text NOT NULL,
    dataset_id                         text NOT NULL,
    model_version                      text NOT NULL,
    config_version                     text NOT NULL,
    code_sha                           text NOT NULL,
    as_of                              timestamptz NOT NULL,
    published_at_cutoff                timestamptz NOT NULL,
    current_security_portfolio_weight  numeric NOT NULL,
    current_lot_portfolio_weight       numeric NOT NULL,
    strategic_core_floor_weight        numeric NOT NULL,
    hard_impairment_approved           boolean NOT NULL,
    capital_floor_breached             boolean NOT NULL,
    survival_sell_ratio_of_lot         numeric NOT NULL,
    gap_below_floor_atr                numeric NOT NULL,
    consecutive_close_breaches         int4 NOT NULL,
    cooldown_satisfied                 boolean NOT NULL,
    concentration_sell_ratio_of_lot    numeric NOT NULL,
    opportunity_edge_lower_bound       numeric NOT NULL,
    opportunity_sell_ratio_of_lot      numeric NOT NULL,
    quality_status                     text NOT NULL,
    content_hash                       text NOT NULL
);

CREATE TABLE IF NOT EXISTS signal_engine.signal_decision (
    decision_id                             uuid PRIMARY KEY,
    position_lot_id                         uuid NOT NULL,
    cycle_id                                uuid NOT NULL,
    action                                  text NOT NULL,
    sell_ratio_of_lot                       numeric NOT NULL,
    target_security_portfolio_weight_after  numeric NOT NULL,
    policy_id                               text NOT NULL,
    priority                                int4 NOT NULL,
    reason_code                             text NOT NULL,
    evidence_id                             text NOT NULL,
    dataset_id                              text NOT NULL,
    model_version                           text NOT NULL,
    config_version                          text NOT NULL,
    code_sha                                text NOT NULL,
    decision_contract_version               text NOT NULL,
    policy_trace_schema_version             int4 NOT NULL,
    reentry_eligible                        boolean NOT NULL,
    policy_trace_json                       jsonb NOT NULL,
    idempotency_key                         text NOT NULL UNIQUE,
    correlation_id                          text,
    created_at                              timestamptz NOT NULL,
    decision_hash                           text NOT NULL
);

-- Market data imports
CREATE SCHEMA IF NOT EXISTS market_data;

CREATE TABLE IF NOT EXISTS market_data.krx_imports (
    id              uuid PRIMARY KEY,
    import_at       date NOT NULL,
    row_count       int4 NOT NULL,
    checksum        text NOT NULL,
    status          text NOT NULL,
    error_message   text,
    published_at    timestamptz NOT NULL,
    correlation_id  uuid NOT NULL,
    revision        int4 NOT NULL
);

CREATE TABLE IF NOT EXISTS market_data.opendart_imports (LIKE market_data.krx_imports INCLUDING ALL);
CREATE TABLE IF NOT EXISTS market_data.kis_imports (LIKE market_data.krx_imports INCLUDING ALL);

-- Shadow runs
CREATE TABLE IF NOT EXISTS model_operations.shadow_run (
    run_id                    uuid PRIMARY KEY,
    model_id                  uuid NOT NULL,
    window_start              date NOT NULL,
    window_end                date NOT NULL,
    status                    text NOT NULL,
    metrics_json              jsonb,
    phase_analysis_json       jsonb,
    cost_analysis_json        jsonb,
    false_exit_analysis_json  jsonb,
    validation_gates_json     jsonb,
    error_message             text,
    created_at                timestamptz NOT NULL,
    completed_at              timestamptz,
    published_at              timestamptz
);

-- Portfolio risk
CREATE SCHEMA IF NOT EXISTS risk_management;

-- A portfolio's positions: the dashboard, stress tests and risk calculation start from these.
CREATE TABLE IF NOT EXISTS risk_management.portfolio_positions (
    portfolio_id  uuid NOT NULL,
    symbol        text NOT NULL,
    asset_class   text NOT NULL,
    quantity      numeric NOT NULL,
    market_price  numeric NOT NULL,
    PRIMARY KEY (portfolio_id, symbol)
);

CREATE TABLE IF NOT EXISTS risk_management.risk_alerts (
    alert_id         uuid PRIMARY KEY,
    portfolio_id     uuid NOT NULL,
    threshold_type   text NOT NULL,
    status           text NOT NULL,
    current_value    numeric NOT NULL,
    threshold_value  numeric NOT NULL,
    message          text NOT NULL,
    triggered_at     timestamptz NOT NULL,
    warned_at        timestamptz,
    critical_at      timestamptz,
    resolved_at      timestamptz,
    removed_at       timestamptz
);

CREATE TABLE IF NOT EXISTS risk_management.risk_metrics (
    id                     bigserial PRIMARY KEY,
    portfolio_id           uuid NOT NULL,
    calculation_date       date NOT NULL,
    var_95_amount          numeric NOT NULL,
    var_95_percent         numeric NOT NULL,
    sharpe_ratio           numeric NOT NULL,
    sortino_ratio          numeric NOT NULL,
    volatility_annualized  numeric NOT NULL,
    top_five_percent       numeric NOT NULL,
    hirschman_index        numeric NOT NULL,
    max_single_position    numeric NOT NULL,
    quality_score          int4 NOT NULL,
    published_at           timestamptz NOT NULL
);

CREATE TABLE IF NOT EXISTS risk_management.risk_calculation_jobs (
    portfolio_id      uuid NOT NULL,
    calculation_date  date NOT NULL,
    status            text NOT NULL,
    completed_at      timestamptz,
    duration_seconds  int4,
    error_message     text,
    updated_at        timestamptz NOT NULL DEFAULT now(),
    PRIMARY KEY (portfolio_id, calculation_date)
);

CREATE TABLE IF NOT EXISTS risk_management.stress_test_results (
    stress_test_id          uuid PRIMARY KEY,
    portfolio_id            uuid NOT NULL,
    scenario_id             text NOT NULL,
    run_date                date NOT NULL,
    correlation_id          text NOT NULL,
    status                  text NOT NULL,
    portfolio_loss          numeric,
    portfolio_loss_percent  numeric,
    baseline_var            numeric,
    stressed_var            numeric,
    completed_at            timestamptz
);

-- Events of the host's features, payload as the JSON text they insert
CREATE SCHEMA IF NOT EXISTS shared;

CREATE TABLE IF NOT EXISTS shared.outbox (
    id              bigserial PRIMARY KEY,
    aggregate_id    uuid NOT NULL,
    event_type      text NOT NULL,
    payload         text NOT NULL,
    published_at    timestamptz NOT NULL,
    correlation_id  text NOT NULL
);

-- Security master: the synced rules, the version and time of the last sync, each sync's result
CREATE SCHEMA IF NOT EXISTS security_master;

CREATE TABLE IF NOT EXISTS security_master.rules (
    rule_id         uuid PRIMARY KEY,
    resource_name   text NOT NULL,
    action          text NOT NULL,
    version         int4 NOT NULL,
    effective_at    timestamptz NOT NULL,
    expires_at      timestamptz,
    published_at    timestamptz NOT NULL,
    correlation_id  text NOT NULL,
    revision        int4 NOT NULL
);

CREATE TABLE IF NOT EXISTS security_master.sync_state (
    id            int4 PRIMARY KEY,
    version       int4 NOT NULL,
    last_sync_at  timestamptz NOT NULL
);

CREATE TABLE IF NOT EXISTS security_master.sync_results (
    idempotency_key  text PRIMARY KEY,
    result_json      jsonb NOT NULL,
    stored_at        timestamptz NOT NULL
);
