/*
 * For a prediction session, works out when each approved window falls due by adding that many
 * trading sessions through the calendar, and labels each window with a code.
 */
namespace ObleNor.Modules.ModelOperations.Domain;

public sealed class EvaluationWindowPlanner
{
    public static readonly int[] ApprovedWindows = [1, 5, 20, 63, 126, 252];

    public static IReadOnlyList<EvaluationWindowDue> Plan(
        string calendarId,
        DateOnly predictionSession,
        ITradingSessionCalendar calendar)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(calendarId);
        ArgumentNullException.ThrowIfNull(calendar);
        // The label pads the window to three digits, so window 5 becomes "W005".
        return ApprovedWindows.Select(window => new EvaluationWindowDue(
            window,
            calendar.AddTradingSessions(calendarId, predictionSession, window),
            $"W{window:D3}")).ToArray();
    }
}
