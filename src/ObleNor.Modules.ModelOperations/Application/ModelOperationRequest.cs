/*
 * Defines the request record built for a due schedule, and the service that builds it from the
 * schedule's fields plus a correlation id.
 */
namespace ObleNor.Modules.ModelOperations.Application;

public sealed record ModelOperationRequest(
    Guid RequestId,
    Guid ScheduleId,
    string OperationCode,
    string ScopeKey,
    string AutomationMode,
    string IdempotencyKey,
    ApprovedModelContext Context,
    string CorrelationId,
    DateTimeOffset RequestedAt);

public interface IModelOperationRequestService
{
    /// <summary>
    /// The returned record also carries a request id, an ApprovedModelContext and a request time,
    /// none of which the caller supplies.
    /// </summary>
    Task<ModelOperationRequest> RequestAsync(
        Guid scheduleId,
        string operationCode,
        string scopeKey,
        string automationMode,
        string idempotencyKey,
        string correlationId,
        CancellationToken cancellationToken);
}
