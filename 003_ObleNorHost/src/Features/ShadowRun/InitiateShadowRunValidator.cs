using FluentValidation;
using ObleNor.Modules.ModelOperations.Domain;
using ObleNor.Modules.ModelOperations.Application.Services;

namespace ObleNor.Host.Features.ShadowRun;

public sealed class InitiateShadowRunValidator : AbstractValidator<InitiateShadowRunRequest>
{
    public InitiateShadowRunValidator()
    {
        RuleFor(x => x.ModelId)
            .NotEmpty()
            .WithMessage("ModelId is required");

        RuleFor(x => x.WindowStart)
            .NotEmpty()
            .WithMessage("WindowStart is required");

        RuleFor(x => x.WindowEnd)
            .NotEmpty()
            .WithMessage("WindowEnd is required")
            .GreaterThanOrEqualTo(x => x.WindowStart)
            .WithMessage("WindowEnd must be >= WindowStart");

        // The span is counted in calendar days between the two dates, so 2024-01-01 to 2024-09-07
        // is 250 days and passes; the rule is attached to WindowEnd so the error shows under that
        // field.
        RuleFor(x => x)
            .Must(req => (req.WindowEnd.ToDateTime(TimeOnly.MinValue) - req.WindowStart.ToDateTime(TimeOnly.MinValue)).TotalDays >= 250)
            .WithMessage("Window must span at least 250 days (252 trading sessions)")
            .OverridePropertyName("WindowEnd");

        RuleFor(x => x.PhaseFilter)
            .Must(pf => IsValidPhaseFilter(pf))
            .WithMessage("PhaseFilter must be: All, BullMarket, BearMarket, Sideways, or HighVolatility");
    }

    /// <summary>
    /// Matching is exact and case-sensitive, so "all" or "bullmarket" fail validation.
    /// </summary>
    private static bool IsValidPhaseFilter(string phase)
    {
        return phase is "All" or "BullMarket" or "BearMarket" or "Sideways" or "HighVolatility";
    }
}
