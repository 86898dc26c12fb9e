// Stand-in for the outside services ObleNor calls, for development and tests on one machine:
// the sign-in service (POST /token). It is no real implementation of any of them.
using System.Security.Claims;
using System.Text;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();

var jwtKey = Environment.GetEnvironmentVariable("OBLENOR_JWT_KEY")
    ?? throw new InvalidOperationException("OBLENOR_JWT_KEY is not set");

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

app.Run();

record TokenRequest(string Email, string[] Roles);
