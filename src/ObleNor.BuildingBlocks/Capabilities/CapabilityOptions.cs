/*
 * Binds init-only boolean switches from the "Capabilities" configuration section; any switch left
 * unset stays false.
 */
namespace ObleNor.BuildingBlocks.Capabilities;

public sealed class CapabilityOptions
{
    public const string SectionName = "Capabilities";

    public bool AutomaticOrder { get; init; }

    public bool KisOrderAdapter { get; init; }

    public bool ClientPublication { get; init; }

    public bool ShadowEvaluation { get; init; }
}
