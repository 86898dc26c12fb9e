/*
 * Immutable record pairing a scope key with its version set, lifecycle state and effective time.
 */
using ObleNor.BuildingBlocks.Versioning;

namespace ObleNor.Modules.ModelOperations.Application;

public sealed record ApprovedModelContext(string ScopeKey, VersionSet VersionSet, string LifecycleState, DateTimeOffset EffectiveAt);
