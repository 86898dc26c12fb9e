namespace ObleNor.Host.Features.ShadowRun;

/// <summary>Response returned when a shadow run is successfully queued.</summary>
public sealed record InitiateShadowRunResponse(
    Guid RunId,
    string Status,
    string JobId,
    int EstimatedSeconds,
    DateTimeOffset CreatedAt
);
