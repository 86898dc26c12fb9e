/*
 * Converts an instant to Seoul wall-clock time, choosing the Windows or IANA zone id by platform.
 */
namespace ObleNor.BuildingBlocks.Time;

public static class MarketTime
{
    public static DateTime SeoulDateTime(DateTimeOffset utcNow)
    {
        var timeZoneId = OperatingSystem.IsWindows()
            ? "Korea Standard Time"
            : "Asia/Seoul";
        var zone = TimeZoneInfo.FindSystemTimeZoneById(timeZoneId);

        return TimeZoneInfo.ConvertTime(utcNow, zone).DateTime;
    }
}
