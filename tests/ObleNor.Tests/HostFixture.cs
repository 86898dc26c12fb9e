/*
 * One host and one database connection shared by every test class in the "host" collection, with
 * helpers to sign in a client and run raw SQL.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using Microsoft.AspNetCore.Mvc.Testing;
using Npgsql;

namespace ObleNor.Tests;

/// <summary>
/// The host as Program builds it, on the database and stand-ins that .ci/run starts.
/// </summary>
public sealed class HostFixture : IDisposable
{
    public WebApplicationFactory<Program> Factory { get; } = new();
    /// <summary>
    /// The connection string comes from OBLENOR_POSTGRES, which the test environment must set.
    /// </summary>
    public NpgsqlDataSource Db { get; } = NpgsqlDataSource.Create(Environment.GetEnvironmentVariable("OBLENOR_POSTGRES")!);
    public IServiceProvider Services => Factory.Services;

    /// <summary>
    /// A client signed in through the sign-in stand-in with the given roles.
    /// </summary>
    public async Task<HttpClient> ClientAsync(string email, params string[] roles)
    {
        using var signIn = new HttpClient { BaseAddress = new Uri(Environment.GetEnvironmentVariable("OBLENOR_STUBS_URL")!) };
        var answer = await signIn.PostAsJsonAsync("/token", new { email, roles });
        var token = (await answer.Content.ReadFromJsonAsync<Dictionary<string, string>>())!["token"];
        var client = Factory.CreateClient();
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return client;
    }

    public async Task<T?> ScalarAsync<T>(string sql, params object[] args)
    {
        await using var cmd = Db.CreateCommand(sql);
        // Parameters are unnamed and bound by position, so args fill $1, $2 and so on in order.
        foreach (var arg in args) cmd.Parameters.Add(new NpgsqlParameter { Value = arg });
        var value = await cmd.ExecuteScalarAsync();
        // NULL or no row gives default(T). For a nullable T the value is converted to the
        // underlying type first, so a count(*) read as long? becomes a long.
        return value is null or DBNull ? default : (T)Convert.ChangeType(value, Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T));
    }

    public async Task ExecAsync(string sql, params object[] args)
    {
        await using var cmd = Db.CreateCommand(sql);
        foreach (var arg in args) cmd.Parameters.Add(new NpgsqlParameter { Value = arg });
        await cmd.ExecuteNonQueryAsync();
    }

    public void Dispose()
    {
        Factory.Dispose();
        Db.Dispose();
    }
}

/// <summary>
/// Every class marked with this collection name shares one HostFixture instance, and xUnit runs
/// those classes one after another, not in parallel.
/// </summary>
[CollectionDefinition(Name)]
public sealed class HostCollection : ICollectionFixture<HostFixture>
{
    public const string Name = "host";
}
