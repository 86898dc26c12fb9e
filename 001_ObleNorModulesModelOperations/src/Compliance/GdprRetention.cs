namespace ObleNor.Modules.ModelOperations.Compliance;

public class GdprRetention
{
    public Guid Id { get; set; }
    public Guid EventId { get; set; }
    public Guid? CustomerId { get; set; }
    public string[] DataCategories { get; set; }
    public DateOnly RetentionEndsAt { get; set; }
    public required string PurgeStatus { get; set; }
    public DateTime? PurgedAt { get; set; }
    public string? ExceptionReason { get; set; }
    public DateTime PublishedAt { get; set; }
    public int Revision { get; set; }
}
