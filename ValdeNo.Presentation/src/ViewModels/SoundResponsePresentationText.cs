/*
 * Turns sound-response rule data (lifecycle states, trigger definitions, saved revisions, action
 * device settings and drafts) into Chinese display strings. Each public method builds a list of
 * phrases and joins it into a single string: "；" within a line, newline between warnings.
 * DescribeTrigger lists every configured condition, while DescribeRuleSummary picks only one
 * primary condition and adds playback details. Private helpers map enums and string tokens to
 * labels, falling back to the raw token or a generic label for unknown values. The class holds no
 * state, so calls can happen in any order.
 */
using System.Collections.Immutable;
using System.Runtime.CompilerServices;
using ValdeNo.Application;
using ValdeNo.Application.SoundResponse;
using ValdeNo.Application.SoundResponseAssets;
using ValdeNo.Core.SoundResponse;

namespace ValdeNo.Presentation.ViewModels;

/// <summary>
/// Produces user-facing copy for sound-response rules on the Setup and rule-editing surfaces.
/// </summary>
public static class SoundResponsePresentationText
{
    /// <summary>
    /// Describes rule lifecycle without treating an individual event as a rule state. Queued,
    /// resolving and playing states read as playing; a cooldown reads as waiting, not as the rule being off.
    /// </summary>
    public static string DescribeState(SoundResponseRuleState state) => state switch
    {
        SoundResponseRuleState.Disabled => "已停用",
        SoundResponseRuleState.Enabled
        or SoundResponseRuleState.Armed
        or SoundResponseRuleState.CapturingImpact
        or SoundResponseRuleState.EvidenceReady => "已启用",
        SoundResponseRuleState.Queued
        or SoundResponseRuleState.Resolving
        or SoundResponseRuleState.Playing => "播放中",
        SoundResponseRuleState.CooldownUntil => "稍后可再响应",
        SoundResponseRuleState.Error => "出错",
        _ => "已启用",
    };

    /// <summary>
    /// Describes every configured trigger condition of a rule, joined into one line.
    /// </summary>
    public static string DescribeTrigger(SoundResponseTriggerDefinition trigger)
    {
        ArgumentNullException.ThrowIfNull(trigger);

        // Phrases are added in a fixed order (fast path, dBA, categories, raw class, combined,
        // then filters, schedule, modes, activity), so the same trigger always yields the same
        // text.
        var parts = new List<string>();
        if (trigger.AcceptedPaths.Contains(SoundResponseTriggerPath.Fast))
        {
            // Enum ordering sorts the kinds by underlying value, so the joined list does not
            // depend on set order. Without a fast condition, only the generic fast-event label is
            // shown.
            var description = trigger.FastDspCondition is { } fast
                ? string.Join("、", fast.FrozenEventKinds
                    .OrderBy(item => item)
                    .Select(DescribeFastKind))
                : "快速事件";
            parts.Add($"快速：{description}");
        }

        if (trigger.UserDefinedDbaCondition is { } dba)
        {
            // This is added whenever a dBA condition exists, whether or not any accepted path
            // mentions it. The "0.#" format drops a trailing zero, so 60.0 prints "60" and 62.5
            // prints "62.5".
            parts.Add(
                $"估算中心 dBA ≥ {dba.MinimumCenterEstimateDba:0.#} 持续 {dba.MinimumDuration.TotalSeconds:0.#} 秒；" +
                $"解除 ≤ {dba.ReleaseCenterEstimateDba:0.#} 持续 {dba.ReleaseDuration.TotalSeconds:0.#} 秒（滞回 {dba.ReleaseHysteresisDba:0.#} dB）");
        }

        if (trigger.AcceptedPaths.Contains(SoundResponseTriggerPath.ProductCategory))
        {
            // Ordinal sorting keeps the output stable. An empty category set produces an empty
            // join, which is then shown as "未指定".
            var categories = string.Join(
                "、",
                trigger.EffectiveProductCategories.OrderBy(category => category, StringComparer.Ordinal)
                    .Select(DescribeCategory));
            parts.Add($"响应声音种类：{(categories.Length == 0 ? "未指定" : categories)}");
        }

        if (trigger.AcceptedPaths.Contains(SoundResponseTriggerPath.RawYamNet))
        {
            // If there is no semantic identity, a placeholder label takes the place of the English
            // source label.
            parts.Add($"语义 521 类 #{trigger.RawSourceClassIndex}：{trigger.SemanticIdentity?.ExactEnglishSourceLabel ?? "冻结标签"}");
        }

        if (trigger.AcceptedPaths.Contains(SoundResponseTriggerPath.Combined))
        {
            parts.Add("组合条件");
        }

        if (trigger.MinimumConfidence is { } confidence)
        {
            // P0 shows the fraction as a whole percent, so 0.35 appears as 35 percent.
            parts.Add($"模型提示分数 ≥ {confidence:P0}（不是校准概率或声源事实）");
        }

        if (trigger.MinimumLoudnessDba is { } loudness)
        {
            parts.Add($"估算 dBA ≥ {loudness:0.#}");
        }

        // The count is shown only when it exceeds one and a window is set. A minimum of 1, or a
        // missing window, adds nothing.
        if (trigger.MinimumOccurrences > 1 && trigger.OccurrenceWindow is { } window)
        {
            parts.Add($"{window.TotalSeconds:0.#} 秒内至少 {trigger.MinimumOccurrences} 次");
        }

        if (trigger.SemanticStability is { } stability)
        {
            parts.Add(DescribeStability(stability));
        }

        if (trigger.Schedule is { } schedule)
        {
            parts.Add(DescribeSchedule(schedule));
        }

        // Modes are sorted on their raw strings before each one is normalized and labelled.
        if (trigger.MonitoringModes is { Count: > 0 } modes)
        {
            parts.Add($"记录模式 {string.Join("/", modes.OrderBy(item => item, StringComparer.Ordinal).Select(DescribeMonitoringMode))}");
        }

        // Independent is the only policy left out of the text.
        if (trigger.HomeActivityPolicy != SoundResponseHomeActivityPolicy.Independent)
        {
            parts.Add(DescribeHomeActivityPolicy(trigger.HomeActivityPolicy));
        }

        // With no phrases at all, a placeholder sentence replaces an empty result.
        return parts.Count == 0 ? "未配置触发条件" : string.Join("；", parts);
    }

    /// <summary>
    /// A plain Setup summary of the trigger, occurrence count, playback choice, volume and cooldown.
    /// </summary>
    public static string DescribeRuleSummary(SoundResponseRuleRevision revision)
    {
        ArgumentNullException.ThrowIfNull(revision);
        var trigger = revision.Trigger;
        var action = revision.Action;
        var parts = new List<string>();

        // Only the first matching condition is used, in this order: sustained dBA, plain loudness,
        // categories, then a generic phrase. For example, a trigger with both loudness and
        // categories is summarised by loudness alone.
        if (trigger.UserDefinedDbaCondition is { } dba)
        {
            parts.Add($"声音达到 {dba.MinimumCenterEstimateDba:0.#} dBA，持续 {dba.MinimumDuration.TotalSeconds:0.#} 秒");
        }
        else if (trigger.MinimumLoudnessDba is { } loudness)
        {
            parts.Add($"声音达到 {loudness:0.#} dBA");
        }
        else if (trigger.EffectiveProductCategories.Count > 0)
        {
            parts.Add($"检测到{string.Join("、", trigger.EffectiveProductCategories.OrderBy(category => category, StringComparer.Ordinal).Select(DescribeCategory))}");
        }
        else
        {
            parts.Add("符合所选声音条件");
        }

        if (trigger.MinimumOccurrences > 1 && trigger.OccurrenceWindow is { } occurrenceWindow)
        {
            parts.Add($"{occurrenceWindow.TotalSeconds:0.#} 秒内出现 {trigger.MinimumOccurrences} 次");
        }

        // A null library list counts as zero. Any non-zero count wins over the random-selection
        // check on the single asset identity.
        var responseSelectionCount = action.PlaybackLibraryAssetIdentities?.Count ?? 0;
        parts.Add(responseSelectionCount > 0
            ? $"从 {responseSelectionCount} 个响应声音中随机播放"
            : SoundResponsePlaybackLibrary.IsRandomSelection(action.AssetIdentity)
                ? "随机播放一个响应声音"
                : "播放已选响应声音");
        // Volume is a fraction where 1 means 100 percent. A value such as 1.5 prints as 150
        // percent and is marked as amplified.
        parts.Add(action.RequestedApplicationVolume > 1d
            ? $"音量 {action.RequestedApplicationVolume:P0}（已放大）"
            : $"音量 {action.RequestedApplicationVolume:P0}");

        // A zero or negative cooldown adds no phrase.
        if (action.Cooldown > TimeSpan.Zero)
        {
            parts.Add($"播放后等待 {action.Cooldown.TotalSeconds:0.#} 秒再响应");
        }

        return string.Join("；", parts);
    }

    /// <summary>
    /// Device policy as two plain statements: the chosen output and what happens when the device is
    /// unavailable.
    /// </summary>
    public static string DescribeEndpoint(SoundResponseActionDefinition action)
    {
        // For any mode other than the two defaults, the requested endpoint string itself is shown
        // as the device name.
        var selection = action.OutputEndpointSelectionMode switch
        {
            SoundResponseOutputEndpointSelectionMode.GlobalDefault => "全局默认响应设备",
            SoundResponseOutputEndpointSelectionMode.FollowWindowsDefault => "跟随 Windows 默认输出",
            _ => action.RequestedOutputEndpoint,
        };
        var fallback = action.AllowedEndpointFallback switch
        {
            SoundResponseEndpointFallbackPolicy.None => "不回退，设备不可用即失败",
            SoundResponseEndpointFallbackPolicy.GlobalDefaultWithConsent => "允许回退到全局默认设备（需确认）",
            SoundResponseEndpointFallbackPolicy.WindowsDefaultWithConsent => "允许回退到 Windows 默认设备（需确认）",
            _ => "回退策略未知",
        };

        return $"{selection}；{fallback}";
    }

    /// <summary>
    /// Risk copy for a rule draft, one distinct caution per line. A rule with no specific concern
    /// returns an empty string.
    /// </summary>
    public static string DescribeWarnings(SoundResponseRuleDraft draft)
    {
        var warnings = new List<string>();
        var trigger = draft.Trigger;
        var action = draft.Action;

        // An alarm is detected either from the AlarmOrHorn category token or from a
        // case-insensitive substring in the English label. For example, "Car alarm" matches on
        // "alarm".
        if (trigger.EffectiveProductCategories.Contains(SoundResponseProductCategory.AlarmOrHorn.ToString())
            || (trigger.SemanticIdentity?.ExactEnglishSourceLabel.Contains("alarm", StringComparison.OrdinalIgnoreCase) ?? false)
            || (trigger.SemanticIdentity?.ExactEnglishSourceLabel.Contains("horn", StringComparison.OrdinalIgnoreCase) ?? false)
            || (trigger.SemanticIdentity?.ExactEnglishSourceLabel.Contains("siren", StringComparison.OrdinalIgnoreCase) ?? false))
        {
            warnings.Add("可能盖过仍在响的警报声");
        }

        // The threshold is inclusive, so exactly 0.8 already triggers the caution.
        if (action.RequestedApplicationVolume >= 0.8)
        {
            warnings.Add("音量较大时可能盖过门铃或报警声");
        }

        // Three separate checks add the same sensitivity text.
        if ((trigger.MinimumConfidence is { } confidence && confidence < 0.5)
            || (trigger.MinimumLoudnessDba is { } loudness && loudness < 50))
        {
            warnings.Add("当前设置较灵敏，可能误响应");
        }

        if (trigger.SemanticStability is { Mode: SoundResponseSemanticStabilityMode.SingleWindow })
        {
            warnings.Add("当前设置较灵敏，可能误响应");
        }

        if (action.Cooldown == TimeSpan.Zero)
        {
            warnings.Add("当前设置较灵敏，可能误响应");
        }

        // Distinct collapses those identical lines, so at most one sensitivity caution appears,
        // placed where it was first added.
        return warnings.Count == 0
            ? string.Empty
            : string.Join("\n", warnings.Distinct(StringComparer.Ordinal));
    }

    /// <summary>
    /// The mode is normalized before matching, but an unmatched mode is shown in its original,
    /// un-normalized form.
    /// </summary>
    private static string DescribeMonitoringMode(string mode) => SoundResponseProductionTriggerCapabilities.NormalizeMonitoringMode(mode) switch
    {
        "daily" => "日常",
        "night" => "夜间",
        "away" => "离家",
        _ => mode,
    };

    private static string DescribeHomeActivityPolicy(SoundResponseHomeActivityPolicy policy) => policy switch
    {
        SoundResponseHomeActivityPolicy.ActiveOnly => "仅本户活动时响应",
        SoundResponseHomeActivityPolicy.InactiveOnly => "仅非本户活动时响应",
        _ => "不参与本户活动判断",
    };

    /// <summary>
    /// Unlisted enum values fall back to a generic unknown-event label rather than throwing.
    /// </summary>
    private static string DescribeFastKind(SoundResponseFastEventKind kind) => kind switch
    {
        SoundResponseFastEventKind.IsolatedImpact => "单次强冲击",
        SoundResponseFastEventKind.RepeatedImpact => "重复冲击",
        SoundResponseFastEventKind.ContinuousSound => "持续声超过阈值",
        SoundResponseFastEventKind.LoudnessEventStarted => "响度事件开始",
        SoundResponseFastEventKind.LoudnessEventEnded => "响度事件结束",
        SoundResponseFastEventKind.UserDefined => "用户定义快速事件",
        _ => "未知快速事件",
    };

    /// <summary>
    /// Maps known category tokens to readable labels; any other token is shown as it is.
    /// </summary>
    private static string DescribeCategory(string category) => category switch
    {
        "VoiceActivity" => "人声活动",
        "Pet" => "狗及宠物",
        "MusicOrTelevision" => "音乐或电视",
        "AlarmOrHorn" => "报警或鸣笛",
        "ToolsOrConstruction" => "工具或装修",
        "TrafficOrMachinery" => "交通或机械",
        "HouseholdAppliance" => "家用设备",
        "ImpactOrContact" => "撞击或接触",
        "FootstepsOrMovement" => "脚步或移动",
        "LowFrequencyContinuous" => "低频持续声",
        "UnknownHighNoise" => "未知杂音（未映射的模型顶标签）",
        _ => category ?? "未指定",
    };

    /// <summary>
    /// For WindowCount with no window, the seconds part formats as empty text before the count.
    /// </summary>
    private static string DescribeStability(SoundResponseSemanticStability stability) => stability.Mode switch
    {
        SoundResponseSemanticStabilityMode.SingleWindow => "单窗语义判断",
        SoundResponseSemanticStabilityMode.ConsecutiveWindows => $"连续 {stability.RequiredWindows} 窗语义判断",
        SoundResponseSemanticStabilityMode.MedianWindows => $"{stability.RequiredWindows} 窗中位数语义判断",
        SoundResponseSemanticStabilityMode.WindowCount => $"{stability.Window?.TotalSeconds:0.#} 秒内 {stability.RequiredWindows} 次语义出现",
        _ => "未知稳定策略",
    };

    private static string DescribeSchedule(SoundResponseTimeSchedule schedule)
    {
        // Colons are escaped in the custom format so they print as literal separators, giving text
        // like "22:00–06:00".
        var text = $"{schedule.Start:HH\\:mm}–{schedule.End:HH\\:mm}";
        // A start later than the end means the span wraps past midnight. For example, 22:00–06:00
        // takes the midnight prefix, while 08:00–18:00 does not.
        return schedule.Start > schedule.End ? $"跨午夜 {text}" : $"时间段 {text}";
    }
}
