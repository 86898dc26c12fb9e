namespace ObleNor.Modules.ModelOperations.Domain
{
    /// <summary>
    /// Core deterministic logic for ModelOperations sync and validation.
    /// </summary>
    public static class SecurityMasterPolicy
    {
        /// <summary>
        /// Resolves conflicts when local and remote versions differ.
        /// Policy: Remote wins, unless local version is ahead or local rule is newer.
        /// </summary>
        public static SyncResult ResolveSyncConflict(SyncState state)
        {
            // If local is ahead, keep local (maybe already applied locally)
            if (state.LocalVersion > state.RemoteVersion)
            {
                // Success stays true here, and ErrorMessage carries an informational note rather
                // than a failure.
                return new SyncResult(
                    IsSuccess: true,
                    NewVersion: state.LocalVersion,
                    AppliedRules: new(),
                    Conflicts: new(),
                    ErrorMessage: "Local version already ahead, no sync needed",
                    CorrelationId: state.CorrelationId);
            }

            // If same version, idempotent
            if (state.LocalVersion == state.RemoteVersion)
            {
                return new SyncResult(
                    IsSuccess: true,
                    NewVersion: state.LocalVersion,
                    AppliedRules: new(),
                    Conflicts: new(),
                    ErrorMessage: "Versions match, idempotent",
                    CorrelationId: state.CorrelationId);
            }

            // Remote is ahead: apply all remote rules that are newer or same timestamp
            var conflicts = new List<string>();
            var applied = new List<SecurityRule>();

            // A remote rule whose local copy has a later publish time is neither applied nor
            // reported, and rules that exist only locally never appear in the result.
            foreach (var remoteRule in state.RemoteRules)
            {
                // Only the first local rule with a matching RuleId is compared, so duplicate local
                // ids beyond the first are ignored.
                var localRule = state.LocalRules.FirstOrDefault(r => r.RuleId == remoteRule.RuleId);

                if (localRule == null)
                {
                    // New rule from remote
                    applied.Add(remoteRule);
                    continue;
                }

                // Compare by published date
                if (localRule.PublishedAt < remoteRule.PublishedAt)
                {
                    // Remote rule is newer, apply it
                    applied.Add(remoteRule);
                }
                else if (localRule.PublishedAt == remoteRule.PublishedAt)
                {
                    // Same publish time, check version
                    if (localRule.Version < remoteRule.Version)
                    {
                        applied.Add(remoteRule);
                        // A conflict is reported only when publish times tie and the remote
                        // version is higher; the remote rule is still applied.
                        conflicts.Add($"Version conflict on rule {remoteRule.RuleId}: local {localRule.Version}, remote {remoteRule.Version}");
                    }
                    // else: local is newer or equal, keep it
                }
            }

            // NewVersion advances to the remote version even when nothing was applied.
            return new SyncResult(
                IsSuccess: true,
                NewVersion: state.RemoteVersion,
                AppliedRules: applied,
                Conflicts: conflicts,
                ErrorMessage: null,
                CorrelationId: state.CorrelationId);
        }

        /// <summary>
        /// Validates a security rule for publish.
        /// </summary>
        public static (bool IsValid, List<string> Errors) ValidateRule(SecurityRule rule)
        {
            var errors = new List<string>();

            if (string.IsNullOrWhiteSpace(rule.ResourceName))
                errors.Add("ResourceName cannot be empty");

            var validActions = new[] { "read", "write", "execute" };
            // The action is lowercased first, so "READ" passes. Action must be non-null or this
            // line throws.
            if (!validActions.Contains(rule.Action.ToLowerInvariant()))
                errors.Add($"Action must be one of: {string.Join(", ", validActions)}");

            // An equal EffectiveAt and ExpiresAt is accepted, giving a single-instant window.
            if (rule.ExpiresAt != null && rule.EffectiveAt > rule.ExpiresAt)
                errors.Add("EffectiveAt must be before or equal to ExpiresAt");

            // Local and Unspecified kinds are both rejected. The other timestamps are not checked
            // for kind.
            if (rule.PublishedAt.Kind != DateTimeKind.Utc)
                errors.Add("PublishedAt must be UTC");

            return (errors.Count == 0, errors);
        }

        /// <summary>
        /// Checks if a rule is currently active (within effective window).
        /// </summary>
        public static bool IsRuleActive(SecurityRule rule, DateTime? asOf = null)
        {
            var checkTime = asOf ?? DateTime.UtcNow;

            if (checkTime < rule.EffectiveAt)
                return false;

            // Both ends are inclusive, so a check exactly at ExpiresAt still counts as active.
            if (rule.ExpiresAt != null && checkTime > rule.ExpiresAt)
                return false;

            return true;
        }

        /// <summary>
        /// Generates a deterministic idempotency key for sync.
        /// </summary>
        public static string CreateIdempotencyKey(int fromVersion, string correlationId)
            => $"sync-{fromVersion}-{correlationId}";

        /// <summary>
        /// Determines if a rollback is needed.
        /// </summary>
        public static bool RequiresRollback(int appliedRuleCount, int versionIncrement)
            => appliedRuleCount == 0 && versionIncrement > 0;
    }
}
