namespace ObleNor.Modules.ModelOperations.ShadowRun;

/// <summary>
/// Value Object chứa kết quả kiểm tra Cổng Xác Thực (Validation Gates).
/// BRD §8.4: 3 cổng xác thực bắt buộc, thất bại 1 cổng → model KHÔNG deploy.
/// </summary>
public sealed record ValidationGates(
    bool PboUnder20,          // PBO < 20% (BRD §8.4 Gate 1)
    bool DsrAbove95,          // DSR > 95% (BRD §8.4 Gate 2)
    bool CostTwoXPositive,    // Cost 2× ROI > 0 (BRD §8.4 Gate 3)
    bool AllGatesPassed);     // Tổng kết: TẤT CẢ 3 gates phải TRUE
