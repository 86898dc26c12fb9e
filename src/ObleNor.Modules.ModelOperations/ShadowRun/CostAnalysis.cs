namespace ObleNor.Modules.ModelOperations.ShadowRun;

/// <summary>
/// Value Object chứa phân tích độ nhạy cảm của chi phí giao dịch.
/// BRD §8.4 Gate 3: "Nếu gấp đôi chi phí, chiến thuật có còn ROI dương hay không?"
/// </summary>
public sealed record CostAnalysis(
    decimal BaseScenarioReturn,    // ROI tại kịch bản chi phí cơ sở
    decimal TwoXCostReturn,        // ROI khi gấp đôi chi phí
    bool PassesTwoXPositive);      // true nếu ROI khi gấp đôi chi phí > 0 (BRD §8.4 bắt buộc)
