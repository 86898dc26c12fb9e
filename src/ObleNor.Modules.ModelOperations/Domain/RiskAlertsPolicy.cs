/*
 * Stateless rules that turn risk metrics and alert timing into alert decisions, messages and sort
 * priorities. EvaluateThreshold and EvaluateAllThresholds decide whether a metric breaches its
 * limit. DetermineSeverity maps the minutes since the trigger to a severity, and
 * EvaluateEscalation builds on it. EvaluateResolution uses the inverse of the breach test, so a
 * value is always either breached or resolvable. The concentration, volatility and value-at-risk
 * checks are independent boolean tests with default limits, and ValidateThreshold checks the
 * timing and value rules that the severity logic relies on.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ObleNor.Modules.ModelOperations.Domain
{
    /// <summary>
    /// Policy-based risk alerting with deterministic severity escalation
    /// </summary>
    public static class RiskAlertsPolicy
    {
        /// <summary>
        /// Evaluate threshold breach with deviation scoring
        /// </summary>
        public static AlertEvaluationResult EvaluateThreshold(
            AlertThreshold threshold,
            decimal currentValue)
        {
            // The comparison is strict, so a value exactly at the limit is not a breach;
            // EvaluateResolution's <= test is the exact complement.
            bool isBreached = currentValue > threshold.ThresholdValue;
            decimal deviation = currentValue - threshold.ThresholdValue;

            string message = isBreached
                ? $"{threshold.ThresholdName}: {currentValue:N2} exceeds {threshold.ThresholdValue:N2}"
                : $"{threshold.ThresholdName}: {currentValue:N2} within safe limits ({threshold.ThresholdValue:N2})";

            // Deviation is clamped at zero, so a value within limits reports 0 rather than a
            // negative gap; for example, threshold 50 and current 45 give 0.
            return new AlertEvaluationResult(
                ThresholdBreached: isBreached,
                ThresholdType: threshold.ThresholdType,
                ThresholdName: threshold.ThresholdName,
                CurrentValue: currentValue,
                Threshold: threshold.ThresholdValue,
                Deviation: Math.Max(0, deviation),
                Message: message);
        }

        /// <summary>
        /// Calculate alert severity based on duration since trigger
        /// </summary>
        public static AlertSeverity DetermineSeverity(
            AlertThreshold threshold,
            DateTime triggeredAt,
            DateTime now)
        {
            // The cast truncates, so 9 minutes 59 seconds counts as 9. A trigger time later than
            // now gives a negative count, which falls through to Initial when both limits are
            // non-negative.
            var minutesElapsed = (int)(now - triggeredAt).TotalMinutes;

            // Critical is tested first so the higher level wins once both limits have passed; for
            // example, with warn 15, critical 30 and 40 minutes elapsed, the result is Critical.
            if (minutesElapsed >= threshold.CriticalAtMinutes)
                return AlertSeverity.Critical;

            if (minutesElapsed >= threshold.WarnAtMinutes)
                return AlertSeverity.Warning;

            return AlertSeverity.Initial;
        }

        /// <summary>
        /// Evaluate if alert should escalate
        /// </summary>
        public static AlertEscalationDecision EvaluateEscalation(
            AlertThreshold threshold,
            AlertSeverity currentSeverity,
            DateTime triggeredAt,
            DateTime now,
            bool thresholdStillBreached)
        {
            // A cleared breach never escalates, however long it has run, and the severity is
            // returned unchanged.
            if (!thresholdStillBreached)
            {
                return new AlertEscalationDecision(
                    ShouldEscalate: false,
                    FromSeverity: currentSeverity,
                    ToSeverity: currentSeverity,
                    Reason: "Threshold no longer breached");
            }

            var minutesElapsed = (int)(now - triggeredAt).TotalMinutes;
            var newSeverity = DetermineSeverity(threshold, triggeredAt, now);

            // This relies on the enum's underlying order and only ever moves upward, so a severity
            // already above the time-based level stays put. One call can jump straight from
            // Initial to Critical.
            if (newSeverity > currentSeverity)
            {
                return new AlertEscalationDecision(
                    ShouldEscalate: true,
                    FromSeverity: currentSeverity,
                    ToSeverity: newSeverity,
                    Reason: newSeverity == AlertSeverity.Warning
                        ? $"Alert persisting for {minutesElapsed} minutes (warn threshold: {threshold.WarnAtMinutes})"
                        : $"Alert persisting for {minutesElapsed} minutes (critical threshold: {threshold.CriticalAtMinutes})");
            }

            return new AlertEscalationDecision(
                ShouldEscalate: false,
                FromSeverity: currentSeverity,
                ToSeverity: currentSeverity,
                Reason: "No escalation needed");
        }

        /// <summary>
        /// Check if alert should be resolved
        /// </summary>
        public static AlertResolutionDecision EvaluateResolution(
            AlertThreshold threshold,
            decimal currentValue,
            DateTime triggeredAt,
            DateTime now)
        {
            // A value exactly at the threshold resolves, matching EvaluateThreshold's strict
            // breach test.
            if (currentValue <= threshold.ThresholdValue)
            {
                var minutesElapsed = (int)(now - triggeredAt).TotalMinutes;
                return new AlertResolutionDecision(
                    ShouldResolve: true,
                    ResolutionType: "threshold_back_to_safe",
                    Reason: $"Metric back to safe level ({currentValue:N2} <= {threshold.ThresholdValue:N2}) after {minutesElapsed} minutes");
            }

            // When nothing resolves, ResolutionType is left empty.
            return new AlertResolutionDecision(
                ShouldResolve: false,
                ResolutionType: "",
                Reason: "Threshold still breached");
        }

        /// <summary>
        /// Calculate deviation severity (0-10 scale)
        /// </summary>
        public static int CalculateDeviationSeverity(decimal currentValue, decimal thresholdValue)
        {
            // A positive overage always scores at least 1 because of the ceiling. For example,
            // threshold 50 and current 56 is 12% over, Ceiling(1.2) gives 2, and anything 100% or
            // more over is capped at 10.
            if (currentValue <= thresholdValue)
                return 0;

            // Any value above a zero threshold is the full deviation.
            if (thresholdValue == 0)
                return 10;

            // Deviation as percentage above threshold
            decimal percentOverThreshold = ((currentValue - thresholdValue) / thresholdValue) * 100;

            // Scale to 0-10
            return (int)Math.Min(10, Math.Ceiling(percentOverThreshold / 10));
        }

        /// <summary>
        /// Check for concentration alert
        /// </summary>
        public static bool IsConcentrationAlert(
            List<WeightBreakdown> weights,
            decimal maxSinglePosition = 40m,
            decimal maxTopFivePercent = 60m)
        {
            // An empty list returns early, because First would throw on it.
            if (!weights.Any())
                return false;

            // The first element is taken as the largest and the first five as the top five, so
            // callers must pass weights sorted by descending weight. With fewer than five entries,
            // all of them are summed.
            var maxWeight = weights.First().WeightPercent;
            var topFiveTotal = weights.Take(5).Sum(w => w.WeightPercent);

            // Either limit alone triggers the alert, and both tests are strict. For example,
            // weights 35, 20 and 10 stay under the 40 single-position limit, but their total of 65
            // exceeds 60.
            return maxWeight > maxSinglePosition || topFiveTotal > maxTopFivePercent;
        }

        /// <summary>
        /// Check for volatility alert
        /// </summary>
        public static bool IsVolatilityAlert(
            decimal annualizedVolatility,
            decimal volatilityThreshold = 0.30m)
        {
            // The default 0.30 expresses 30% as a fraction, so the volatility must be given in the
            // same unit; exactly 0.30 does not alert.
            return annualizedVolatility > volatilityThreshold;
        }

        /// <summary>
        /// Check for VAR alert (value at risk > 20% of portfolio)
        /// </summary>
        public static bool IsVARAlert(
            decimal varAmount,
            decimal portfolioValue,
            decimal varThreshold = 0.20m)
        {
            // This is a ratio, not a percent. For example, 25,000 / 100,000 = 0.25, which exceeds
            // 0.20. A portfolio worth nothing alerts only if it still carries value at risk.
            if (portfolioValue == 0)
                return varAmount > 0;
            decimal varPercent = varAmount / portfolioValue;
            // The test is strict, so a ratio of exactly 0.20 does not alert.
            return varPercent > varThreshold;
        }

        /// <summary>
        /// Validate threshold rules
        /// </summary>
        public static (bool valid, List<string> violations) ValidateThreshold(AlertThreshold threshold)
        {
            // Every rule is checked and all violations are collected, so the caller sees every
            // problem at once rather than only the first.
            var violations = new List<string>();

            if (threshold.ThresholdValue < 0)
                violations.Add($"Threshold value must be non-negative (got {threshold.ThresholdValue})");

            // Warn timing is bounded to 0-60 minutes, while critical timing has no upper bound and
            // only has to come later than warn.
            if (threshold.WarnAtMinutes < 0 || threshold.WarnAtMinutes > 60)
                violations.Add($"Warn timing must be 0-60 minutes (got {threshold.WarnAtMinutes})");

            // Equal timings are rejected, for example warn 15 with critical 15, which keeps
            // Warning a reachable step in DetermineSeverity.
            if (threshold.CriticalAtMinutes <= threshold.WarnAtMinutes)
                violations.Add($"Critical timing must be > warn timing ({threshold.CriticalAtMinutes} must be > {threshold.WarnAtMinutes})");

            // Null, empty and whitespace-only types all fail, because EvaluateAllThresholds uses
            // the type as its metric key.
            if (string.IsNullOrWhiteSpace(threshold.ThresholdType))
                violations.Add("Threshold type required");

            return (violations.Count == 0, violations);
        }

        /// <summary>
        /// Generate alert message with emoji indicators
        /// </summary>
        public static string GenerateAlertMessage(
            AlertThreshold threshold,
            decimal currentValue,
            AlertSeverity severity,
            int minutesElapsed)
        {
            // This is the raw difference, unlike the clamped Deviation in EvaluateThreshold.
            decimal deviation = currentValue - threshold.ThresholdValue;
            // U+FE0F requests emoji presentation of the warning sign. Any unlisted severity gets
            // no marker, so the message then starts with a space.
            string severityEmoji = severity switch
            {
                AlertSeverity.Initial => "⚠\uFE0F",
                AlertSeverity.Warning => "⚠\uFE0F⚠\uFE0F",
                AlertSeverity.Critical => "🚨",
                _ => ""
            };

            return $"{severityEmoji} {threshold.ThresholdName}: {currentValue:N2} " +
                   $"(threshold: {threshold.ThresholdValue:N2}, deviation: +{deviation:N2}) " +
                   $"[{minutesElapsed}min]";
        }

        /// <summary>
        /// Calculate alert priority for sorting (higher is more urgent)
        /// </summary>
        public static int CalculateAlertPriority(
            AlertSeverity severity,
            decimal deviationPercent)
        {
            // Severity bands are 100 apart, and deviation adds 10 points per unit. For example,
            // Warning with 4.5 scores 245, and Initial with 12 scores 220, which ranks above
            // Warning with 0 at 200.
            int severityScore = severity switch
            {
                AlertSeverity.Critical => 300,
                AlertSeverity.Warning => 200,
                AlertSeverity.Initial => 100,
                _ => 0
            };

            // The cast truncates toward zero, so 4.57 becomes 45, and a negative deviation lowers
            // the score.
            int deviationScore = (int)(deviationPercent * 10);
            return severityScore + deviationScore;
        }

        /// <summary>
        /// Batch evaluate multiple thresholds
        /// </summary>
        public static List<AlertEvaluationResult> EvaluateAllThresholds(
            List<AlertThreshold> thresholds,
            Dictionary<string, decimal> currentMetrics)
        {
            // One result is produced per threshold, in input order, including thresholds whose
            // metric is missing.
            return thresholds
                .Select(t =>
                {
                    // The metric is looked up by ThresholdType, so thresholds sharing a type read
                    // the same value. A missing metric yields a non-breached placeholder rather
                    // than being skipped, while a null type makes the dictionary lookup throw.
                    if (!currentMetrics.TryGetValue(t.ThresholdType, out var currentValue))
                    {
                        return new AlertEvaluationResult(
                            ThresholdBreached: false,
                            ThresholdType: t.ThresholdType,
                            ThresholdName: t.ThresholdName,
                            CurrentValue: 0,
                            Threshold: t.ThresholdValue,
                            Deviation: 0,
                            Message: "Metric not available");
                    }

                    return EvaluateThreshold(t, currentValue);
                })
                .ToList();
        }
    }
}
