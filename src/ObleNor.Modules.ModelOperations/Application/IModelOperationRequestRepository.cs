/*
 * Contract that asynchronously adds a ModelOperationRequest and returns a boolean result.
 */
namespace ObleNor.Modules.ModelOperations.Application;

public interface IModelOperationRequestRepository
{
    Task<bool> AddAsync(ModelOperationRequest request, CancellationToken cancellationToken);
}
