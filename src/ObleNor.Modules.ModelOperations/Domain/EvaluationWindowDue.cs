/*
 * Two records about evaluation windows: when a window of a given length falls due, and flags
 * describing a window's state.
 */
namespace ObleNor.Modules.ModelOperations.Domain;

public sealed record EvaluationWindowDue(int TradingDays, DateOnly DueSession, string WindowCode);

public sealed record EvaluationWindowFact(
    int TradingDays,
    bool Duplicate,
    bool SourceRevisionChanged,
    bool Matured,
    bool Evaluated);
