/*
 * Applies a reconciled trade to the portfolio and queues the resulting events in one database
 * transaction on the injected connection. The engine updates the holding and writes a
 * reconciliation log using the transaction handed to it. A TradeReconciled outbox message is then
 * added, and a ReconciliationMismatchAlert message only when mismatches were found. The commit
 * comes last, so holding, log and messages are committed together, and the transaction is disposed
 * on every path.
 */
using ObleNor.BuildingBlocks.Reliability;
using ObleNor.BuildingBlocks.Hashing;
using ObleNor.BuildingBlocks.Time;
using System.Text.Json;

namespace ObleNor.Modules.ModelOperations.PortfolioReconciliation;

/// <summary>
/// Handler for ReconcileTradeCommand.
/// Orchestrates portfolio reconciliation within ADO.NET transaction.
/// </summary>
public class ReconcileTradeHandler
{
    private readonly ReconciliationEngine _engine;
    private readonly System.Data.IDbConnection _connection;
    private readonly IOutboxWriter _outboxWriter;
    private readonly IClock _clock;

    public ReconcileTradeHandler(
        ReconciliationEngine engine,
        System.Data.IDbConnection connection,
        IOutboxWriter outboxWriter,
        IClock clock)
    {
        _engine = engine ?? throw new ArgumentNullException(nameof(engine));
        _connection = connection ?? throw new ArgumentNullException(nameof(connection));
        _outboxWriter = outboxWriter ?? throw new ArgumentNullException(nameof(outboxWriter));
        _clock = clock ?? throw new ArgumentNullException(nameof(clock));
    }

    /// <summary>
    /// Handles the ReconcileTradeCommand within a transaction.
    /// Reconciles trade with portfolio, detects mismatches, publishes events.
    /// </summary>
    public async Task HandleAsync(ReconcileTradeCommand command)
    {
        ArgumentNullException.ThrowIfNull(command);

        // The transaction is started here and passed down, so the engine's repository calls and
        // the outbox writes share it.
        var transaction = _connection.BeginTransaction();

        try
        {
            // ===== RECONCILIATION =====
            var result = await _engine.ReconcileTradeAsync(
                tradeId: command.TradeId,
                securityId: command.SecurityId,
                executedQuantity: command.ExecutedQuantity,
                executedPrice: command.ExecutedPrice,
                approvedQuantity: command.ApprovedQuantity,
                approvedPrice: command.ApprovedPrice,
                tradeDate: command.TradeDate,
                expectedSettlementDate: command.ExpectedSettlementDate,
                actualSettlementDate: command.ActualSettlementDate,
                correlationId: command.CorrelationId,
                transaction: transaction);

            // The engine catches its own exceptions and reports them through Success and Error, so
            // a failure shows up here rather than as an exception. The work is rolled back and
            // thrown again with the engine's message.
            if (!result.Success)
            {
                transaction.Rollback();
                throw new InvalidOperationException($"Reconciliation failed: {result.Error}");
            }

            // ===== PUBLISH TradeReconciled EVENT =====
            var reconcilEvent = new TradeReconciledEvent
            {
                EventId = Guid.NewGuid(),
                TradeId = command.TradeId,
                HoldingId = result.Holding!.Id,
                SecurityId = command.SecurityId,
                QuantityAfter = result.Holding.Quantity,
                CostBasisAfter = result.Holding.TotalCostBasis,
                MismatchDetected = result.MismatchDetected,
                MismatchSummary = result.MismatchDetected ? FormatMismatchSummary(result.Mismatches) : null,
                ReconciliationTimestamp = _clock.UtcNow.UtcDateTime,
                CorrelationId = command.CorrelationId,
                IdempotencyKey = command.IdempotencyKey ?? Guid.NewGuid().ToString()
            };

            // The summary carries only mismatch type names, for example "QuantityVariance;
            // PriceVariance". IdempotencyKey falls back to a new Guid string when the command has
            // none, so such events get a different key on every call.
            await PublishAsync(transaction, "TradeReconciled", reconcilEvent, command.CorrelationId);

            // ===== PUBLISH ReconciliationMismatchAlert EVENT (IF MISMATCH DETECTED) =====
            if (result.MismatchDetected)
            {
                // HighSeverityCount counts only High entries, so a quantity variance plus a price
                // variance gives MismatchCount 2 and HighSeverityCount 1.
                var alertEvent = new ReconciliationMismatchAlertEvent
                {
                    EventId = Guid.NewGuid(),
                    TradeId = command.TradeId,
                    HoldingId = result.Holding.Id,
                    MismatchCount = result.Mismatches.Count,
                    HighSeverityCount = CountBySeverity(result.Mismatches, MismatchSeverity.High),
                    MismatchDetails = FormatMismatchDetails(result.Mismatches),
                    AlertedAt = _clock.UtcNow.UtcDateTime,
                    CorrelationId = command.CorrelationId
                };

                await PublishAsync(transaction, "ReconciliationMismatchAlert", alertEvent, command.CorrelationId);
            }

            // Commit is reached only after both outbox writes succeed; an exception from either
            // leaves the transaction uncommitted.
            transaction.Commit();
        }
        finally
        {
            transaction.Dispose();
        }
    }

    /// <summary>
    /// Serializes the event with System.Text.Json default options, hashes that same JSON string,
    /// and wraps both in an OutboxMessage with schema version 1 and a new message id. The writer
    /// takes a DbConnection and DbTransaction, so the injected connection and the transaction must
    /// be of those types or the casts throw InvalidCastException.
    /// </summary>
    private async Task PublishAsync<T>(
        System.Data.IDbTransaction transaction,
        string eventType,
        T @event,
        Guid correlationId,
        CancellationToken ct = default)
        where T : class
    {
        // Serialize event
        var jsonPayload = JsonSerializer.Serialize(@event);

        // Compute content hash
        var contentHash = ContentHasher.Sha256(jsonPayload);

        // Create OutboxMessage
        var outboxMessage = new OutboxMessage(
            MessageId: Guid.NewGuid(),
            EventType: eventType,
            SchemaVersion: 1,
            PayloadJson: jsonPayload,
            CorrelationId: correlationId.ToString(),
            OccurredAt: _clock.UtcNow,
            PayloadHash: contentHash);

        // Add to outbox (atomic with transaction)
        await _outboxWriter.AddAsync(
            (System.Data.Common.DbConnection)_connection,
            (System.Data.Common.DbTransaction)transaction,
            outboxMessage,
            ct);
    }

    private int CountBySeverity(List<Mismatch> mismatches, MismatchSeverity severity)
    {
        return mismatches.Count(m => m.Severity == severity);
    }

    /// <summary>
    /// Unlike MismatchDetector.FormatMismatchSummary, this yields type names only, joined by
    /// semicolons.
    /// </summary>
    private string FormatMismatchSummary(List<Mismatch> mismatches)
    {
        return string.Join("; ", mismatches.ConvertAll(m => m.Type.ToString()));
    }

    private string FormatMismatchDetails(List<Mismatch> mismatches)
    {
        // One line per mismatch as "Type: Description", joined with newlines and no trailing
        // newline.
        return string.Join("\n", mismatches.ConvertAll(m => $"{m.Type}: {m.Description}"));
    }
}
