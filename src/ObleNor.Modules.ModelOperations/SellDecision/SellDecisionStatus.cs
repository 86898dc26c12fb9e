namespace ObleNor.Modules.ModelOperations.SellDecision;

/// <summary>
/// Status of a sell decision as it progresses through validation gates
/// </summary>
public enum SellDecisionStatus
{
    /// <summary>
    /// The numbers are explicit and follow gate order; renumbering changes what each integer means.
    /// </summary>
    Pending = 0,
    SignalGenerated = 1,
    PboValidated = 2,
    DsrValidated = 3,
    OosApproved = 4,
    ReadyForApproval = 5,
    Approved = 6,
    Executed = 7,
    Confirmed = 8
}
