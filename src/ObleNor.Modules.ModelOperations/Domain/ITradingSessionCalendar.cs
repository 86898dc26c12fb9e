/*
 * Contract that offsets a start session by a session count within a named calendar.
 */
namespace ObleNor.Modules.ModelOperations.Domain;

public interface ITradingSessionCalendar
{
    DateOnly AddTradingSessions(string calendarId, DateOnly startSession, int sessionCount);
}
