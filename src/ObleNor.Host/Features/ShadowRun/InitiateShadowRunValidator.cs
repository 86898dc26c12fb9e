/*
 * Validates a shadow-run request before it starts. It checks the required fields, a window that is
 * in order and spans at least 252 trading sessions by the market calendar, and a phase filter from
 * a fixed set of names.
 */
using FluentValidation;
using ObleNor.Modules.ModelOperations.Domain;
using ObleNor.Modules.ModelOperations.Application.Services;
using ObleNor.Modules.ModelOperations.ShadowRun;

namespace ObleNor.Host.Features.ShadowRun;

public sealed class InitiateShadowRunValidator : AbstractValidator<InitiateShadowRunRequest>
{
    /// <summary>
    /// Because one rule is asynchronous, this validator must be run with ValidateAsync; the
    /// synchronous Validate throws.
    /// </summary>
    public InitiateShadowRunValidator(IMarketCalendarService calendar)
    {
        RuleFor(x => x.ModelId)
            .NotEmpty()
            .WithMessage("ModelId is required");

        // NotEmpty rejects the type's default value, such as an unset date.
        RuleFor(x => x.WindowStart)
            .NotEmpty()
            .WithMessage("WindowStart is required");

        // By default rules run independently, so the calendar lookup below still runs when this
        // ordering check fails.
        RuleFor(x => x.WindowEnd)
            .NotEmpty()
            .WithMessage("WindowEnd is required")
            .GreaterThanOrEqualTo(x => x.WindowStart)
            .WithMessage("WindowEnd must be >= WindowStart");

        // The span is counted in KRX trading sessions between the two dates, so 2024-01-01 to
        // 2024-09-07, 250 calendar days, fails; the rule is attached to WindowEnd so the error
        // shows under that field.
        RuleFor(x => x)
            .MustAsync(async (req, ct) => (await calendar.GetTradingSessionsAsync(req.WindowStart, req.WindowEnd, ct)).Count >= 252)
            .WithMessage("Window must span at least 252 trading sessions")
            .OverridePropertyName("WindowEnd");

        RuleFor(x => x.PhaseFilter)
            .Must(pf => IsValidPhaseFilter(pf))
            .WithMessage("PhaseFilter must be: All, BullMarket, BearMarket, Sideways, or HighVolatility");
    }

    private static bool IsValidPhaseFilter(string phase)
    {
        // Matching is exact and case-sensitive, so "bullmarket" or null fails.
        return phase is "All" or "BullMarket" or "BearMarket" or "Sideways" or "HighVolatility";
    }
}
