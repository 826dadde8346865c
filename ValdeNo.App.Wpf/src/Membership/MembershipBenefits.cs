namespace ValdeNo.App.Wpf.Membership;

/// <summary>What membership opens, as listed on the plans page (the gated product features).</summary>
internal static class MembershipBenefits
{
    public static IReadOnlyList<string> Items { get; } =
    [
        "超过阈值自动保存高噪录音",
        "识别到声音时自动播放响应声音",
        "查看更长时间范围的统计",
    ];
}
