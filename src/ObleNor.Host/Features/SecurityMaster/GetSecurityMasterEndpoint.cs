/*
 * Serves the currently active security rules over HTTP. The handler reads the whole stored state
 * from the rules store and refuses to answer when the last sync is more than five minutes old. It
 * keeps only the rules the policy treats as active at the current clock time and copies each into
 * a flat DTO. The state's version and sync time go alongside the rules, and the response is
 * serialized by hand and written with status 200.
 */
using System.Text.Json;
using FastEndpoints;
using ObleNor.BuildingBlocks.Time;
using ObleNor.Modules.ModelOperations.Application.Services;
using ObleNor.Modules.ModelOperations.Domain;
using Microsoft.AspNetCore.Builder;

namespace ObleNor.Host.Features.SecurityMaster;

/// <summary>
/// Body of the GET response; Version and LastSyncAt describe the stored state as a whole, not any
/// single rule.
/// </summary>
public sealed class GetSecurityMasterRulesResponse
{
    public List<SecurityRuleDto> Rules { get; set; } = new();
    public int Version { get; set; }
    public DateTime LastSyncAt { get; set; }
}

public sealed class SecurityRuleDto
{
    public Guid RuleId { get; set; }
    public string ResourceName { get; set; } = "";
    public string Action { get; set; } = "";
    public int Version { get; set; }
    public DateTime EffectiveAt { get; set; }
    public DateTime? ExpiresAt { get; set; }
}

public sealed class GetSecurityMasterRulesEndpoint : EndpointWithoutRequest<GetSecurityMasterRulesResponse>
{
    private readonly ISecurityMasterRulesStore _store;
    private readonly IClock _clock;

    public GetSecurityMasterRulesEndpoint(ISecurityMasterRulesStore store, IClock clock)
    {
        _store = store;
        _clock = clock;
    }

    public override void Configure()
    {
        Get("/api/security/master/rules");
        // The rules listing needs only a signed-in caller, unlike the sync endpoint which
        // needs SecurityAdmin.
    }

    public override async Task HandleAsync(CancellationToken ct)
    {
        SecurityMasterState state = await _store.GetCurrentStateAsync(ct);

        // Example: with the clock at 12:10 the cutoff is 12:05, so a LastSyncAt of 12:04 fails and
        // 12:06 passes; ThrowError ends the handler here, so nothing is filtered or written.
        if (state.LastSyncAt < _clock.UtcNow.AddMinutes(-5))
        {
            ThrowError("Security rules data is stale");
        }

        // The clock is read again for each rule, so every rule is judged against the time of its
        // own check rather than one fixed instant.
        var rules = state.Rules
            .Where(r => SecurityMasterPolicy.IsRuleActive(r, _clock.UtcNow.DateTime))
            .Select(r => new SecurityRuleDto
            {
                RuleId = r.RuleId,
                ResourceName = r.ResourceName,
                Action = r.Action,
                Version = r.Version,
                EffectiveAt = r.EffectiveAt,
                ExpiresAt = r.ExpiresAt
            })
            .ToList();

        var response = new GetSecurityMasterRulesResponse
        {
            Rules = rules,
            Version = state.Version,
            LastSyncAt = state.LastSyncAt
        };

        HttpContext.Response.StatusCode = 200;
        HttpContext.Response.ContentType = "application/json";
        // Serialized with JsonSerializer's default options, so property names keep their C#
        // casing.
        await HttpContext.Response.WriteAsync(JsonSerializer.Serialize(response), ct);
    }
}
