/*
 * String codes shared by the compliance code: event and entity types written into audit events,
 * GDPR data categories attached to retention records, and the status values those records carry.
 * They are plain constants, so stored values match only when callers use these fields rather than
 * retyping the literals. LogAuditEventCommandHandler tags every retention record it writes with
 * the trading-history and portfolio categories.
 */
namespace ObleNor.Modules.ModelOperations.Compliance;

public static class AuditEventTypes
{
    public const string ModelCreated = "MODEL_CREATED";
    public const string ModelArchived = "MODEL_ARCHIVED";
    public const string ApprovalProposed = "APPROVAL_PROPOSED";
    public const string ApprovalApproved = "APPROVAL_APPROVED";
    public const string ApprovalRejected = "APPROVAL_REJECTED";
    public const string ModelActivated = "MODEL_ACTIVATED";
    public const string ModelDeactivated = "MODEL_DEACTIVATED";
    public const string SellDecisionMade = "SELL_DECISION_MADE";
    public const string SellExecuted = "SELL_EXECUTED";
    public const string BacktestCompleted = "BACKTEST_COMPLETED";
    public const string DataCorrection = "DATA_CORRECTION";
    public const string ComplianceAudit = "COMPLIANCE_AUDIT";
}

/// <summary>
/// Entity type codes pair with the EntityId of each audit event, and the query endpoint returns
/// them unchanged in AuditEventDto.EntityType.
/// </summary>
public static class AuditEntityTypes
{
    public const string Model = "MODEL";
    public const string Approval = "APPROVAL";
    public const string SellDecision = "SELL_DECISION";
    public const string TradeExecution = "TRADE_EXECUTION";
}

public static class GdprDataCategories
{
    public const string PersonallyIdentifiableInformation = "PII";
    public const string EmailAddress = "EMAIL";
    public const string TradingHistory = "TRADING_HISTORY";
    public const string PortfolioData = "PORTFOLIO_DATA";
    public const string PaymentInformation = "PAYMENT_INFO";
}

public static class GdprPurgeStatus
{
    public const string Pending = "PENDING";
    public const string Purged = "PURGED";
    public const string Exception = "EXCEPTION";
}
