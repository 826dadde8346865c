namespace ValdeNo.Presentation.Models;

/// <summary>
/// 一秒诊断聚合在趋势图上的单个样本。
/// </summary>
public sealed record TrendSample(
    double SecondsAgo,
    double CenterDba,
    double? LowerDba = null,
    double? UpperDba = null,
    bool IsRecording = false);
