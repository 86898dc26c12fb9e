/*
 * Immutable record of an alert's threshold, current value, severity and message.
 */
namespace ObleNor.Modules.ModelOperations.Domain;

public sealed record ActiveAlert(Guid AlertId, string Threshold, decimal CurrentValue, string Severity, string Message);
