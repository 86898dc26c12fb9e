namespace ObleNor.Modules.ModelOperations.ShadowRun;

/// <summary>
/// Value Object chứa thống kê tỷ lệ Các Cú Thoát Giả (False Exit Rate).
/// False Exit = Tín hiệu bán xuất hiện nhưng sau đó giá phục hồi.
/// </summary>
public sealed record FalseExitAnalysis(
    int FalseExitCount,           // Số Tín Hiệu Thoát Giả
    int ReentrySuccessCount,      // Số lần re-entry chiến thắng
    decimal ReentrySuccessRate,   // Tỷ lệ thắng re-entry (%)
    decimal AverageDaysOutOfPosition); // Số ngày trung bình ra ngoài
