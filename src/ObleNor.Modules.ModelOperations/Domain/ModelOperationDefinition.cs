/*
 * An immutable, value-compared description of one model operation: its cadence, automation mode,
 * queue, owners, required evidence, output and gate.
 */
namespace ObleNor.Modules.ModelOperations.Domain;

public sealed record ModelOperationDefinition(
    string OperationCode,
    string Name,
    ModelOperationCadence Cadence,
    AutomationMode AutomationMode,
    string Queue,
    string PrimaryOwner,
    string SecondaryOwner,
    string RequiredEvidence,
    string Output,
    string Gate);
