namespace ObleNor.Modules.ModelOperations.ShadowRun.Services;

/// <summary>OpenDart quarterly report/disclosure item.</summary>
public record DisclosureItem(
    string corpCode,
    string corpName,
    string reportName,
    string receiptDate); // YYYYMMDD
