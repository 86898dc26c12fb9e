using System.Text.Json;
using DataBackfiller;
using Hangfire;
using Microsoft.Extensions.Logging;
using ObleNor.BuildingBlocks.Data;
using ObleNor.BuildingBlocks.Hashing;
using ObleNor.BuildingBlocks.Reliability;
using ObleNor.BuildingBlocks.Time;
using ObleNor.Modules.ModelOperations.ShadowRun;
using ObleNor.Modules.ModelOperations.ShadowRun.Events;

namespace ObleNor.Host.Jobs;

/// <summary>
/// Hangfire job that computes a queued shadow run: the window's sessions, fees and daily bars, the
/// replay, its metrics, phase, false-exit and cost analyses and the validation gates. The result is
/// stored on the run's row as EvaluationComplete, or Failed with its message; a completed run also
/// writes ShadowRunCompletedEvent to the outbox.
/// </summary>
public sealed class ShadowRunJob(
    IMarketCalendarService calendar,
    IKrxDataService krx,
    ReplayEngine replayEngine,
    MetricsCalculator metricsCalculator,
    ShadowRunQueries queries,
    IDbConnectionFactory connectionFactory,
    IOutboxWriter outbox,
    IClock clock,
    ILogger<ShadowRunJob> logger)
{
    /// <summary>
    /// The instrument whose daily bars price the replay.
    /// </summary>
    private const string Ticker = "005930";
    private const decimal InitialCash = 100_000_000m;

    private static readonly Action<ILogger, Guid, Exception?> LogFailed =
        LoggerMessage.Define<Guid>(LogLevel.Error, new EventId(1, nameof(LogFailed)), "Shadow run {RunId} failed");

    [Queue("q-research")]
    [AutomaticRetry(Attempts = 0)]
    public async Task ExecuteAsync(ShadowRunCommand command, CancellationToken cancellationToken)
    {
        var (start, end) = (command.WindowStartDate, command.WindowEndDate);
        ShadowRunResult result;
        try
        {
            var sessions = await calendar.GetTradingSessionsAsync(start, end, cancellationToken);
            var fees = await krx.GetFeeScheduleAsync(start, end, cancellationToken);
            var bars = await krx.GetDailyOhlcvAsync(Ticker, start, end, cancellationToken);
            var replay = await replayEngine.ReplayAsync(command.ModelId, bars, fees, InitialCash, sessions, cancellationToken);
            var metrics = await metricsCalculator.CalculateAsync(replay, bars, fees, cancellationToken);
            var phases = PhaseSegmentation.Segment(replay.DailyReturns.ToList());
            var falseExits = FalseExitAnalyzer.Analyze(replay.Orders, replay.Signals, replay.PortfolioHistory);
            var costs = AnalyzeCosts(replay, fees, metrics.TotalReturn);
            var gates = Gate(metrics, costs);
            result = new ShadowRunResult(command.RunId, command.ModelId, start, end, ShadowRunStatus.EvaluationComplete, metrics,
                new PhaseBreakdown(ToPhase(phases.BullMarket), ToPhase(phases.BearMarket), ToPhase(phases.Sideways), ToPhase(phases.HighVolatility)),
                costs,
                new FalseExitAnalysis(falseExits.FalseExitCount, falseExits.ReentrySuccessCount, falseExits.ReentrySuccessRate, falseExits.AverageDaysOutOfPosition),
                gates);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            LogFailed(logger, command.RunId, ex);
            var none = new PhaseMetrics(0, 0m, 0m, 0m, 0m);
            result = new ShadowRunResult(command.RunId, command.ModelId, start, end, ShadowRunStatus.Failed,
                new ShadowRunMetrics(0, 0, 0, 0, 0, 0, 0, 0), new PhaseBreakdown(none, none, none, none),
                new CostAnalysis(0, 0, false), new FalseExitAnalysis(0, 0, 0, 0), new ValidationGates(false, false, false, false),
                ex.Message);
        }

        var completedAt = clock.UtcNow;
        await using var connection = await connectionFactory.OpenAsync(cancellationToken);
        await using var transaction = await connection.BeginTransactionAsync(cancellationToken);
        await queries.CompleteShadowRunAsync(connection, transaction, result, completedAt, cancellationToken);
        if (result.Status == ShadowRunStatus.EvaluationComplete)
        {
            var completed = new ShadowRunCompletedEvent(result.RunId, result.ModelId, command.CorrelationId, start, end,
                result.ValidationGates.AllGatesPassed, result.Metrics.TotalReturn, result.Metrics.SharpeRatio,
                result.Metrics.ProbOfBacktestOverfit, result.Metrics.DailySharePercentile, null, completedAt.UtcDateTime);
            // The audit trail reads the run's id from entityId.
            var payload = JsonSerializer.SerializeToNode(completed)!.AsObject();
            payload["entityId"] = result.RunId.ToString();
            var payloadJson = payload.ToJsonString();
            await outbox.AddAsync(connection, transaction, new OutboxMessage(Guid.NewGuid(), "SHADOW_RUN_COMPLETED", 1, payloadJson,
                command.CorrelationId.ToString(), completedAt, ContentHasher.Sha256(payloadJson)), cancellationToken);
        }
        await transaction.CommitAsync(cancellationToken);
    }

    /// <summary>
    /// The replay already charges the fees: commission on every filled order and tax on sells, as a
    /// share of the starting cash, come off the return once more in the stress at twice the costs.
    /// </summary>
    public static CostAnalysis AnalyzeCosts(ReplayResult replay, IReadOnlyList<FeeScheduleEntry> fees, decimal totalReturn)
    {
        var fee = fees.FirstOrDefault();
        var feeShare = fee is null ? 0m : replay.Orders
            .Where(o => o.FilledPrice.HasValue)
            .Sum(o => o.Quantity * o.FilledPrice!.Value * (fee.CommissionRate
                + (o.Action is ReplayEngine.SignalAction.Sell or ReplayEngine.SignalAction.Exit ? fee.TaxRate : 0m))) / InitialCash;
        var twoXReturn = totalReturn - feeShare;
        return new CostAnalysis(totalReturn, twoXReturn, twoXReturn > 0m);
    }

    /// <summary>
    /// The three gates: PBO under 20%, DSR above 95%, a positive return at twice the costs.
    /// </summary>
    public static ValidationGates Gate(ShadowRunMetrics metrics, CostAnalysis costs)
    {
        var pbo = metrics.ProbOfBacktestOverfit < 0.20m;
        var dsr = metrics.DailySharePercentile > 0.95m;
        return new ValidationGates(pbo, dsr, costs.PassesTwoXPositive, pbo && dsr && costs.PassesTwoXPositive);
    }

    private static PhaseMetrics ToPhase(PhaseMetricsDto m) => new(m.TradingDays, m.Return, m.Sharpe, m.WinRate, m.MaxDrawdown);
}
