namespace ObleNor.Modules.ModelOperations.ShadowRun;

/// <summary>
/// Command để kích hoạt một đợt Shadow Run mới.
/// </summary>
/// <param name="ModelId">Model cần chạy giả lập.</param>
/// <param name="CorrelationId">Correlation ID để trace request.</param>
/// <param name="IdempotencyKey">Khóa chống trùng lặp cho request.</param>
/// <param name="WindowStartDate">Ngày bắt đầu cửa sổ backtest.</param>
/// <param name="WindowEndDate">Ngày kết thúc cửa sổ backtest.</param>
/// <param name="PhaseFilter">Bộ lọc pha thị trường. Mặc định=All.</param>
public sealed record ShadowRunCommand(
    Guid ModelId,
    Guid CorrelationId,
    Guid IdempotencyKey,
    DateOnly WindowStartDate,
    DateOnly WindowEndDate,
    MarketPhaseFilter PhaseFilter = MarketPhaseFilter.All
)
{
    /// <summary>RunId của bản ghi đã xếp hàng, do handler gán.</summary>
    public Guid RunId { get; init; }
}

/// <summary>
/// Kết quả đầy đủ của một đợt Shadow Run.
/// </summary>
/// <param name="RunId">ID duy nhất của lần chạy.</param>
/// <param name="ModelId">Model được đánh giá.</param>
/// <param name="WindowStartDate">Ngày bắt đầu cửa sổ.</param>
/// <param name="WindowEndDate">Ngày kết thúc cửa sổ.</param>
/// <param name="Status">Trạng thái lần chạy.</param>
/// <param name="Metrics">Các chỉ số hiệu suất hợp nhất.</param>
/// <param name="PhaseAnalysis">Phân tích hiệu suất theo phase.</param>
/// <param name="CostAnalysis">Phân tích chi phí giao dịch.</param>
/// <param name="FalseExitAnalysis">Phân tích false exit.</param>
/// <param name="ValidationGates">Kết quả kiểm tra các điều kiện.</param>
/// <param name="ErrorMessage">Nếu Failed, thông tin lỗi.</param>
/// <param name="CreatedAt">Thời điểm tạo kết quả.</param>
public sealed record ShadowRunResult(
    Guid RunId,
    Guid ModelId,
    DateOnly WindowStartDate,
    DateOnly WindowEndDate,
    ShadowRunStatus Status,
    ShadowRunMetrics Metrics,
    PhaseBreakdown PhaseAnalysis,
    CostAnalysis CostAnalysis,
    FalseExitAnalysis FalseExitAnalysis,
    ValidationGates ValidationGates,
    string? ErrorMessage = null,
    DateTimeOffset CreatedAt = default,
    DateTimeOffset? CompletedAt = null
);

/// <summary>
/// Kết quả replay trả về từ ReplayEngine.
/// </summary>
/// <param name="ModelId">Model đã replay.</param>
/// <param name="PortfolioHistory">Toàn bộ portfolio history theo thời gian.</param>
/// <param name="Signals">Toàn bộ tín hiệu sinh ra.</param>
/// <param name="Orders">Toàn bộ lệnh thực thi.</param>
/// <param name="DailyReturns">Chuỗi return theo ngày.</param>
public sealed record ReplayResult(
    Guid ModelId,
    IReadOnlyList<ReplayEngine.Portfolio> PortfolioHistory,
    IReadOnlyList<ReplayEngine.Signal> Signals,
    IReadOnlyList<ReplayEngine.Order> Orders,
    IReadOnlyList<(DateOnly Date, decimal Return)> DailyReturns
);
