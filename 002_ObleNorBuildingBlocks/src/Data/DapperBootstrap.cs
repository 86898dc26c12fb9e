using System.Runtime.CompilerServices;
using Dapper;

namespace ObleNor.BuildingBlocks.Data;

internal static class DapperBootstrap
{
    /// <summary>
    /// Runs once when the assembly loads, so Dapper maps snake_case columns like content_hash onto
    /// ContentHash before any query.
    /// </summary>
    [ModuleInitializer]
    public static void Initialize() => DefaultTypeMap.MatchNamesWithUnderscores = true;
}
