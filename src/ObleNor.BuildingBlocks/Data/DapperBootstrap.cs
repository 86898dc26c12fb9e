/*
 * Configures Dapper process-wide before any code in this assembly runs. Snake_case columns map to
 * PascalCase members, and two type handlers convert DateTimeOffset and DateOnly values in both
 * directions.
 */
using System.Data;
using System.Runtime.CompilerServices;
using Dapper;

namespace ObleNor.BuildingBlocks.Data;

internal static class DapperBootstrap
{
    /// <summary>
    /// The runtime calls this once when the module loads, so no startup code has to invoke it; the
    /// settings are global Dapper state shared by every query in the process.
    /// </summary>
    [ModuleInitializer]
    public static void Initialize()
    {
        DefaultTypeMap.MatchNamesWithUnderscores = true;
        // Npgsql reads timestamptz as a UTC DateTime and date as DateTime; these let records take
        // DateTimeOffset and DateOnly members, and DateOnly parameters bind as date.
        SqlMapper.AddTypeHandler(new DateTimeOffsetHandler());
        SqlMapper.AddTypeHandler(new DateOnlyHandler());
    }

    private sealed class DateTimeOffsetHandler : SqlMapper.TypeHandler<DateTimeOffset>
    {
        public override void SetValue(IDbDataParameter parameter, DateTimeOffset value)
            => parameter.Value = value.ToUniversalTime();

        public override DateTimeOffset Parse(object value) => value switch
        {
            DateTimeOffset offset => offset,
            DateTime dateTime => new DateTimeOffset(DateTime.SpecifyKind(dateTime, DateTimeKind.Utc)),
            _ => DateTimeOffset.Parse(value.ToString()!),
        };
    }

    private sealed class DateOnlyHandler : SqlMapper.TypeHandler<DateOnly>
    {
        public override void SetValue(IDbDataParameter parameter, DateOnly value)
        {
            parameter.DbType = DbType.Date;
            parameter.Value = value;
        }

        public override DateOnly Parse(object value) => value switch
        {
            DateOnly date => date,
            DateTime dateTime => DateOnly.FromDateTime(dateTime),
            _ => DateOnly.Parse(value.ToString()!),
        };
    }
}
