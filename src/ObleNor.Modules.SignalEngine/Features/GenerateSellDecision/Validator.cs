/*
 * Rejects requests whose lot id is Guid.Empty or whose AsOf is the default DateTimeOffset.
 */
using FastEndpoints;
using FluentValidation;

namespace ObleNor.Modules.SignalEngine.Features.GenerateSellDecision;

public sealed class Validator : Validator<Request>
{
    public Validator()
    {
        RuleFor(x => x.PositionLotId).NotEmpty();
        RuleFor(x => x.AsOf).NotEmpty();
    }
}
