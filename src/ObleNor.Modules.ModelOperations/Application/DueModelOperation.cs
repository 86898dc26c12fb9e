namespace ObleNor.Modules.ModelOperations.Application;

/// <summary>
/// A schedule fact after server time has been determined by the persistence boundary.
/// </summary>
public sealed record DueModelOperation(
    Guid ScheduleId,
    string OperationCode,
    string ScopeKey,
    string Cadence,
    string AutomationMode,
    string Queue,
    string IdempotencyKey,
    int ScheduleVersion,
    DateTimeOffset ScheduledFor,
    string CatchUpPolicy,
    int MaxCatchUp);
