/*
 * Exposes a manual Security Master sync to callers in the SecurityAdmin role. The request's
 * FromVersion and the HTTP trace identifier, used as the correlation id, form the idempotency key.
 * The handler's result becomes either an error or a JSON summary of the new version, the applied
 * rule count and the conflicts.
 */
using System.Text.Json;
using FastEndpoints;
using ObleNor.Modules.ModelOperations.Application.Services;
using ObleNor.Modules.ModelOperations.Domain;
using Microsoft.AspNetCore.Builder;

namespace ObleNor.Host.Features.SecurityMaster;

public sealed class SyncSecurityMasterRequest
{
    public int FromVersion { get; set; }
}

public sealed class SyncSecurityMasterResponse
{
    public int Version { get; set; }
    public int RulesCount { get; set; }
    public DateTime SyncedAt { get; set; }
    public List<string> Conflicts { get; set; } = new();
}

public sealed class SyncSecurityMasterEndpoint : Endpoint<SyncSecurityMasterRequest, SyncSecurityMasterResponse>
{
    private readonly ISecurityMasterSyncHandler _handler;

    public SyncSecurityMasterEndpoint(ISecurityMasterSyncHandler handler)
    {
        _handler = handler;
    }

    public override void Configure()
    {
        Post("/api/security/master/sync");
        Roles("SecurityAdmin");
    }

    public override async Task HandleAsync(SyncSecurityMasterRequest req, CancellationToken ct)
    {
        // TraceIdentifier differs per request, so each call gets its own correlation id.
        string correlationId = HttpContext.TraceIdentifier;
        string idempotencyKey = SecurityMasterPolicy.CreateIdempotencyKey(req.FromVersion, correlationId);

        SyncResult result = await _handler.SyncAsync(
            req.FromVersion,
            idempotencyKey,
            correlationId,
            ct);

        // Every unsuccessful result ends the request here, whether the policy rejected the sync or
        // the handler caught an exception; the remote version in the message is the result's
        // NewVersion.
        if (!result.IsSuccess)
        {
            ThrowError(
                $"Version conflict. Local: {req.FromVersion}, Remote: {result.NewVersion}");
        }

        // SyncedAt is taken when the response is built, not from the handler.
        var response = new SyncSecurityMasterResponse
        {
            Version = result.NewVersion,
            RulesCount = result.AppliedRules.Count,
            SyncedAt = DateTime.UtcNow,
            Conflicts = result.Conflicts
        };

        HttpContext.Response.StatusCode = 200;
        HttpContext.Response.ContentType = "application/json";
        await HttpContext.Response.WriteAsync(JsonSerializer.Serialize(response), ct);
    }
}
