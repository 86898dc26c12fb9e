/*
 * Creates a sell decision for a model. The handler checks the request thresholds, opens a
 * PostgreSQL connection and gathers PBO, DSR and OOS evidence. It runs the three validators,
 * derives the decision status from their results, and writes the decision row followed by up to
 * two evidence rows. The PBO and DSR validator messages become the comments on those evidence
 * rows, and the response echoes the new decision's id, status and creation time.
 */
using ObleNor.BuildingBlocks.Time;
using Microsoft.Extensions.Logging;
using Npgsql;

namespace ObleNor.Modules.ModelOperations.SellDecision;

/// <summary>
/// Handler that creates a sell decision and validates PBO/DSR/OOS evidence
/// </summary>
public class GenerateSellDecisionHandler : IGenerateSellDecisionHandler
{
    /// <summary>
    /// Connection string used to open a fresh connection on each HandleAsync call; that connection
    /// is disposed when the call ends.
    /// </summary>
    private readonly string _connectionString;
    private readonly ISellDecisionSql _sql;
    private readonly IPboValidator _pboValidator;
    private readonly IDsrValidator _dsrValidator;
    private readonly IOosValidator _oosValidator;
    private readonly ISellPriorityRanker _ranker;
    private readonly IClock _clock;

    public GenerateSellDecisionHandler(
        string connectionString,
        ISellDecisionSql sql,
        IPboValidator pboValidator,
        IDsrValidator dsrValidator,
        IOosValidator oosValidator,
        ISellPriorityRanker ranker,
        IClock clock)
    {
        _connectionString = connectionString;
        _sql = sql;
        _pboValidator = pboValidator;
        _dsrValidator = dsrValidator;
        _oosValidator = oosValidator;
        _ranker = ranker;
        _clock = clock;
    }

    public async Task<CreateSellDecisionResponse> HandleAsync(
        CreateSellDecisionRequest request,
        Guid correlationId,
        string userId,
        CancellationToken ct)
    {
        // Validate request
        if (request.ThresholdPbo < 0m || request.ThresholdPbo > 1m)
            throw new ArgumentException("ThresholdPbo must be between 0 and 1");
        // Like the PBO check above, the DSR threshold range is inclusive: 0 and 1 are accepted,
        // while 1.2 throws ArgumentException before any connection is opened or row is written.
        if (request.ThresholdDsr < 0m || request.ThresholdDsr > 1m)
            throw new ArgumentException("ThresholdDsr must be between 0 and 1");

        var decisionId = Guid.NewGuid();
        // A single timestamp is reused for CreatedAt, PublishedAt and each evidence row's
        // ValidatedAt and PublishedAt, so all records from one call share one instant.
        var now = _clock.UtcNow.UtcDateTime;

        using var conn = new NpgsqlConnection(_connectionString);
        await conn.OpenAsync(ct);

        // Fetch PBO/DSR/OOS evidence
        var oosData = await FetchOosDataAsync(
            request.ModelId,
            request.WindowStart,
            request.WindowEnd,
            conn,
            ct);

        // Validate thresholds
        var (pboValid, pboComment) = _pboValidator.ValidatePboScore(oosData.PboScore, request.ThresholdPbo);
        var (dsrValid, dsrComment) = _dsrValidator.ValidateDsrMetric(oosData.DsrMetric, request.ThresholdDsr);
        // The OOS return is compared with a baseline of zero, so any non-negative parsed return
        // passes. The three results then feed DetermineState: any failure gives ReadyForApproval,
        // and only all three passing gives OosApproved. For example, PBO passing with DSR failing
        // yields ReadyForApproval.
        var (oosValid, oosComment) = _oosValidator.ValidateOosPerformance(oosData.OosPerformance, 0.0m);

        // Determine state transition
        var state = DetermineState(pboValid, dsrValid, oosValid);

        // Create decision record
        var decisionEntity = new SellDecisionEntity
        {
            Id = decisionId,
            ModelId = request.ModelId,
            Status = state,
            PboScore = oosData.PboScore,
            DsrMetric = oosData.DsrMetric,
            OosPerformance = oosData.OosPerformance,
            SellPriority = null,
            TargetQuantity = null,
            TargetPrice = null,
            CreatedAt = now,
            CreatedBy = userId,
            CreatedJustification = request.Justification,
            PublishedAt = now,
            CorrelationId = correlationId,
            Revision = 1
        };

        // Insert decision
        await _sql.InsertDecisionAsync(decisionEntity, conn);

        // Add evidence records
        if (!string.IsNullOrEmpty(oosData.PboReportUrl))
        {
            // Evidence rows are written only after the decision insert, since each carries the new
            // decision's id in DecisionId; a null or empty report URL skips the row.
            var pboEvidence = new SellDecisionEvidenceEntity
            {
                Id = Guid.NewGuid(),
                DecisionId = decisionId,
                EvidenceType = "PBO_REPORT",
                EvidenceUrl = oosData.PboReportUrl,
                ValidatedAt = now,
                ValidatorEmail = userId,
                Comments = pboComment,
                PublishedAt = now,
                CorrelationId = correlationId
            };
            await _sql.InsertEvidenceAsync(pboEvidence, conn);
        }

        // Same pattern for DSR evidence. The DSR comment passed below is not null here, because
        // the DSR validator in this module returns a message on every path.
        if (!string.IsNullOrEmpty(oosData.DsrReportUrl))
        {
            var dsrEvidence = new SellDecisionEvidenceEntity
            {
                Id = Guid.NewGuid(),
                DecisionId = decisionId,
                EvidenceType = "DSR_METRIC",
                EvidenceUrl = oosData.DsrReportUrl,
                ValidatedAt = now,
                ValidatorEmail = userId,
                Comments = dsrComment!,
                PublishedAt = now,
                CorrelationId = correlationId
            };
            await _sql.InsertEvidenceAsync(dsrEvidence, conn);
        }

        // Status in the response is the same string stored on the decision row; the OOS
        // validator's message is not stored anywhere.
        return new CreateSellDecisionResponse
        {
            DecisionId = decisionId,
            ModelId = request.ModelId,
            Status = state,
            CorrelationId = correlationId,
            CreatedAt = now
        };
    }

    /// <summary>Determine state based on validation results</summary>
    private string DetermineState(bool pboValid, bool dsrValid, bool oosValid)
    {
        // If any validation fails, move to approval
        if (!pboValid || !dsrValid || !oosValid)
            return SellDecisionStatus.ReadyForApproval.ToString();

        // All validations passed
        return SellDecisionStatus.OosApproved.ToString();
    }

    /// <summary>
    /// Fetch OOS evidence for a model.
    /// Returns fixed sample values and evidence URLs.
    /// </summary>
    private async Task<OosDataDto> FetchOosDataAsync(
        Guid modelId,
        DateTime windowStart,
        DateTime windowEnd,
        System.Data.IDbConnection conn,
        CancellationToken ct)
    {
        // Report URLs embed the model id, so decisions for the same model share the same two
        // evidence paths.
        return new OosDataDto
        {
            PboScore = 0.72m,
            DsrMetric = 0.018m,
            OosPerformance = "0.08",
            PboReportUrl = $"s3://evidence/{modelId}/PBO_REPORT.json",
            DsrReportUrl = $"s3://evidence/{modelId}/DSR_METRIC.json"
        };
    }

    /// <summary>DTO for OOS evidence data</summary>
    private sealed class OosDataDto
    {
        /// <summary>
        /// Nullable scores flow straight to the validators, where null fails validation.
        /// </summary>
        public decimal? PboScore { get; set; }
        public decimal? DsrMetric { get; set; }
        public required string OosPerformance { get; set; }
        public required string PboReportUrl { get; set; }
        public required string DsrReportUrl { get; set; }
    }
}
