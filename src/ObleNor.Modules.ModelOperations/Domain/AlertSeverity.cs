/*
 * Four alert severities; Initial, declared first, is the default value.
 */
namespace ObleNor.Modules.ModelOperations.Domain;

public enum AlertSeverity
{
    Initial,
    Warning,
    Critical,
    Resolved
}
