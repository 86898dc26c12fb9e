// Stand-in for the outside services ObleNor calls, for development and tests on one machine: the
// sign-in service (POST /token), KRX daily trading, OpenDART disclosures, KIS order inquiry and
// the remote Security Master.
// Each answers from the data files in data/, filtered by what the request asks. It is no real
// implementation of any of them.
using System.Globalization;
using System.Security.Claims;
using System.Text;
using System.Text.Json;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();

var jwtKey = Environment.GetEnvironmentVariable("OBLENOR_JWT_KEY")
    ?? throw new InvalidOperationException("OBLENOR_JWT_KEY is not set");
var dataDir = Path.Combine(AppContext.BaseDirectory, "data");
List<string[]> ReadCsv(string name) => File.ReadLines(Path.Combine(dataDir, name))
    .Skip(1).Where(line => line.Length > 0).Select(line => line.Split(',')).ToList();
// KRX and the services' own parsers read the member names as they are written.
var asWritten = new JsonSerializerOptions();

// Sign-in: a token for the given email and roles, signed with the key the host validates.
app.MapPost("/token", (TokenRequest request) =>
{
    var claims = new List<Claim> { new("sub", request.Email), new("email", request.Email) };
    claims.AddRange(request.Roles.Select(role => new Claim("role", role)));
    var token = new JsonWebTokenHandler().CreateToken(new SecurityTokenDescriptor
    {
        Subject = new ClaimsIdentity(claims),
        Expires = DateTime.UtcNow.AddHours(8),
        SigningCredentials = new SigningCredentials(
            new SymmetricSecurityKey(Encoding.UTF8.GetBytes(jwtKey)), SecurityAlgorithms.HmacSha256),
    });
    return Results.Ok(new { token });
});

// KRX daily trading: every instrument's row of the asked day, with the change against the
// instrument's previous session.
var instruments = ReadCsv("krx_instruments.csv").ToDictionary(row => row[0]);
var previousClose = new Dictionary<string, decimal>();
var krxDays = new Dictionary<string, List<PriceItem>>();
foreach (var row in ReadCsv("krx_daily.csv"))
{
    var (day, code) = (row[0], row[1]);
    var close = decimal.Parse(row[5], CultureInfo.InvariantCulture);
    var volume = long.Parse(row[6], CultureInfo.InvariantCulture);
    var change = previousClose.TryGetValue(code, out var previous) ? close - previous : 0m;
    previousClose[code] = close;
    if (!krxDays.TryGetValue(day, out var items))
        krxDays[day] = items = [];
    items.Add(new PriceItem(code, instruments[code][1], instruments[code][2], day, close, (int)change,
        previous == 0m ? 0m : Math.Round(change / previous * 100m, 2),
        decimal.Parse(row[2], CultureInfo.InvariantCulture), decimal.Parse(row[3], CultureInfo.InvariantCulture),
        decimal.Parse(row[4], CultureInfo.InvariantCulture), volume, (long)(volume * close)));
}

app.MapPost("/svc/sample/apis/idx/krx_dd_trd", (HttpRequest request, KrxRequest body) =>
{
    if (string.IsNullOrEmpty(request.Headers["AUTH_KEY"]))
        return Results.Unauthorized();
    var items = krxDays.GetValueOrDefault(body.BaseDd ?? "") ?? [];
    return Results.Json(new
    {
        Response = new
        {
            Header = new { ResultCode = "00", ResultMsg = "NORMAL SERVICE." },
            Body = new { PageNo = 1, PageSize = items.Count, TotalCount = items.Count, Items = items },
        },
    }, asWritten);
});

// OpenDART: the disclosures of a company received within bgn_de..end_de.
var disclosures = ReadCsv("opendart_disclosures.csv");
app.MapGet("/list.json", (string? crtfc_key, string? corp_code, string? bgn_de, string? end_de) =>
{
    if (string.IsNullOrEmpty(crtfc_key))
        return Results.Json(new { status = "010", message = "Unregistered key." });
    var list = disclosures
        .Where(d => d[0] == corp_code
            && string.CompareOrdinal(d[3], bgn_de ?? "") >= 0
            && string.CompareOrdinal(d[3], end_de ?? "99999999") <= 0)
        .Select(d => new { corp_code = d[0], corp_name = d[1], report_nm = d[2], rcept_dt = d[3] })
        .ToList();
    return Results.Json(new { status = "000", message = "OK", list }, asWritten);
});

// KIS order inquiry: the orders of one account executed within INQR_STRT_DT..INQR_END_DT.
var orders = ReadCsv("kis_orders.csv");
app.MapGet("/uapi/domestic-stock/v1/trading/inquire-order", (HttpRequest request, string? cano, string? INQR_STRT_DT, string? INQR_END_DT) =>
{
    if (string.IsNullOrEmpty(request.Headers["appKey"]))
        return Results.Unauthorized();
    var list = orders
        .Where(o => o[0] == cano
            && string.CompareOrdinal(o[6], INQR_STRT_DT ?? "") >= 0
            && string.CompareOrdinal(o[6], INQR_END_DT ?? "99999999") <= 0)
        .Select(o => new
        {
            order_id = o[1], ticker = o[2], side = o[3], quantity = int.Parse(o[4], CultureInfo.InvariantCulture),
            price = decimal.Parse(o[5], CultureInfo.InvariantCulture), executed_date = o[6], status = o[7],
        })
        .ToList();
    return Results.Json(new { orders = list }, asWritten);
});

// Security Master: its current version and the rules published after the asked version.
var rules = ReadCsv("security_rules.csv").Select(r => new
{
    ruleId = Guid.Parse(r[0]), resourceName = r[1], action = r[2], version = int.Parse(r[3], CultureInfo.InvariantCulture),
    effectiveAt = DateTime.Parse(r[4], CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal),
    expiresAt = r[5].Length == 0 ? (DateTime?)null : DateTime.Parse(r[5], CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal),
    publishedAt = DateTime.Parse(r[6], CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal),
    correlationId = r[7],
}).ToList();
app.MapGet("/rules", (int fromVersion) => Results.Ok(new
{
    version = rules.Max(r => r.version),
    rules = rules.Where(r => r.version > fromVersion),
}));

app.Run();

record TokenRequest(string Email, string[] Roles);
record KrxRequest(string? BaseDd);
record PriceItem(string IsuSrtCd, string IsuCd, string IsuAbbreve, string BasDt, decimal Clpr, int Vs, decimal FltRt,
    decimal Mkp, decimal Hipr, decimal Lopr, long Trqu, long Tramt);
