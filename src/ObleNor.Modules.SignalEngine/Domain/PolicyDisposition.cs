/*
 * Three dispositions with explicit values 0, 1 and 2, fixed independently of member order.
 */
namespace ObleNor.Modules.SignalEngine.Domain;

public enum PolicyDisposition
{
    NotApplicable = 0,
    Blocked = 1,
    Applied = 2
}
