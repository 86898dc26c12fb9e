/*
 * Holds the six identifiers that describe what produced a result, and EnsureValid throws on the
 * first one that is null, empty or only whitespace, in declaration order.
 */
namespace ObleNor.BuildingBlocks.Versioning;

public sealed record VersionSet(
    string DatasetId,
    string DataHash,
    string ModelVersion,
    string ConfigVersion,
    string CodeSha,
    string ContractVersion)
{
    public void EnsureValid()
    {
        EnsureNotBlank(DatasetId, nameof(DatasetId));
        EnsureNotBlank(DataHash, nameof(DataHash));
        EnsureNotBlank(ModelVersion, nameof(ModelVersion));
        EnsureNotBlank(ConfigVersion, nameof(ConfigVersion));
        EnsureNotBlank(CodeSha, nameof(CodeSha));
        EnsureNotBlank(ContractVersion, nameof(ContractVersion));
    }

    private static void EnsureNotBlank(string value, string name)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            // The exception's parameter name is the failing property's name.
            throw new ArgumentException($"{name} must be an approved, non-blank identifier.", name);
        }
    }
}
