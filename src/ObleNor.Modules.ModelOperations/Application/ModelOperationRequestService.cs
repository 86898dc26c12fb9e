/*
 * Turns a scheduled operation into a stored request tied to the approved model context of its
 * scope. The operation is resolved from the registry and checked against the execution boundary
 * and the schedule's automation mode before any read; a mismatch throws. One clock reading serves
 * both as the context lookup time and the request timestamp. A missing context or a false result
 * from the repository yields null instead of an exception.
 */
using ObleNor.BuildingBlocks.Time;
using ObleNor.Modules.ModelOperations.Domain;

namespace ObleNor.Modules.ModelOperations.Application;

public sealed class ModelOperationRequestService : IModelOperationRequestService
{
    private IApprovedModelContextReader _contextReader;
    private IModelOperationRequestRepository _repository;
    private IClock _clock;

    public ModelOperationRequestService(IApprovedModelContextReader contextReader, IModelOperationRequestRepository repository, IClock clock)
    {
        _contextReader = contextReader;
        _repository = repository;
        _clock = clock;
    }

    public async Task<ModelOperationRequest?> RequestAsync(Guid scheduleId, string operationCode, string scopeKey, string automationMode, string idempotencyKey, string correlationId, CancellationToken cancellationToken)
    {
        var definition = ModelOperationRegistry.GetRequired(operationCode);
        ModelOperationExecutionBoundary.EnsureAllowed(definition);
        // The comparison ignores case, so a schedule value that differs from the registry's
        // contract value only in letter case still passes.
        if (!ModelOperationContractValues.ToContractValue(definition.AutomationMode).Equals(automationMode, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Schedule automation mode does not match the approved operation registry.");
        var now = _clock.UtcNow;
        var context = await _contextReader.ReadAsync(scopeKey, now, cancellationToken);
        if (context is null)
            return null;
        context.VersionSet.EnsureValid();
        var request = new ModelOperationRequest(Guid.NewGuid(), scheduleId, definition.OperationCode, scopeKey, ModelOperationContractValues.ToContractValue(definition.AutomationMode), idempotencyKey, context, correlationId, now);
        return await _repository.AddAsync(request, cancellationToken) ? request : null;
    }
}
