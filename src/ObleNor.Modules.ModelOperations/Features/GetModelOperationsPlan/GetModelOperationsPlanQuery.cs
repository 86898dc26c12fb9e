/*
 * Defines the plan response: three plan-wide status strings and a read-only list of operation
 * items.
 */
namespace ObleNor.Modules.ModelOperations.Features.GetModelOperationsPlan;

public sealed record Response(
    string AlgorithmStatus,
    string OrderCapability,
    string ModelMutationBoundary,
    IReadOnlyList<OperationItem> Operations);

/// <summary>
/// All ten fields are unconstrained strings.
/// </summary>
public sealed record OperationItem(
    string OperationCode,
    string Name,
    string Cadence,
    string AutomationMode,
    string Queue,
    string PrimaryOwner,
    string SecondaryOwner,
    string RequiredEvidence,
    string Output,
    string Gate);
