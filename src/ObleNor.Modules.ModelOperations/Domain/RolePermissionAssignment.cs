/*
 * Immutable record tying a role to a rule version, with a nullable removal time.
 */
namespace ObleNor.Modules.ModelOperations.Domain;

public record RolePermissionAssignment(
    Guid RoleId,
    Guid RuleId,
    int Version,
    DateTime AssignedAt,
    DateTime? RemovedAt
);
