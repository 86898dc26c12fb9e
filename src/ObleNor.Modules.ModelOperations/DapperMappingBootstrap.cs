/*
 * Runs once when the assembly loads so Dapper maps underscored columns such as sell_decision_id
 * onto PascalCase properties.
 */
using System.Runtime.CompilerServices;
using Dapper;

namespace ObleNor.Modules.ModelOperations;

internal static class DapperMappingBootstrap
{
    [ModuleInitializer]
    public static void Initialize()
    {
        DefaultTypeMap.MatchNamesWithUnderscores = true;
    }
}
