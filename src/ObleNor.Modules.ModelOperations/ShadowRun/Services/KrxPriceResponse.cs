/*
 * Nested records for a price response: a wrapper holding header and body.
 */
namespace ObleNor.Modules.ModelOperations.ShadowRun.Services;

public sealed record KrxPriceResponse(Response Response);

public sealed record Response(Header Header, Body Body);
