/*
 * Rewrites already-produced status, response, device, input, statistics, settings and storage
 * messages into short user phrases, chosen by a mode string. For sends "device" text to
 * DeviceSummary and all other text to Map. Map checks Keep first, then the mode's ordered rules,
 * then a generic failure fallback, and finally blanks text that matches Jargon. For logs the
 * original text when a fallback fired or when a failure-looking message was rewritten. The shown
 * code only reads the static pattern tables.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using ValdeNo.App.Wpf.Services;

namespace ValdeNo.App.Wpf.Theme;

/// <summary>
/// Presentation-only translation of already-produced evidence text to Lanlemex's habitual
/// short user vocabulary. It never changes evidence, domain state, command dispatch,
/// menu identity, diagnostics, storage keys, or an API contract.
/// </summary>
internal static class LanlemexUserText
{
    /// <summary>
    /// Fallback for every "status" failure, and for failures in modes without a FailureText entry,
    /// such as "statistics" or an unrecognised mode.
    /// </summary>
    internal const string Unknown = "没能完成。可以重试，还不行请联系在线客服";
    internal const string ThresholdOutOfRangeText =
        "阈值要填 20–140 之间的数字（单位 dBA）。离开输入框后会恢复为上次的阈值。";

    /// <summary>
    /// Text matching Keep is returned unchanged before any rule runs, so it is neither rewritten
    /// nor logged.
    /// </summary>
    private static readonly Regex Keep = R(@"麦克风权限被拒绝|正被其他程序占用|导出失败，请检查|未找到 Windows 可用的录音设备");
    /// <summary>
    /// Drives both the generic fallback in Map and the logging decision in For.
    /// </summary>
    private static readonly Regex Failure = R(@"失败|错误|异常|不可用|无法|故障|未能|不能|超过|损坏|拒绝|中断|丢失|找不到|缺失|未保存|未删除|Exception");
    /// <summary>
    /// Besides internal terms, this catches runs of four or more ASCII letters, a literal backslash
    /// such as in a path, and hex runs of 16 or more digits.
    /// </summary>
    private static readonly Regex Jargon = R(@"修订|契约|端点|profile|冻结|墓碑|有界|连续性|复核|污染|边界|测试桥|批处理|审计|缓冲|会话|解析|退避|订阅|通道|准入|评估|控制信息|校验|宿主|热切换|暂存|[A-Za-z]{4,}|\\|[0-9a-fA-F]{16,}");

    /// <summary>
    /// Only CultureInvariant is set, so matching is case-sensitive: "exception" in lower case does
    /// not hit Failure.
    /// </summary>
    private static Regex R(string pattern) => new(pattern, RegexOptions.CultureInvariant);

    /// <summary>
    /// Within a mode, rules are tried in order and the first match wins, so specific patterns must
    /// precede broad ones; in "status", "阈值设置" has to sit before the bare "阈值". An empty
    /// replacement hides the message, and $1 copies a captured group.
    /// </summary>
    private static readonly Dictionary<string, (Regex Pattern, string Text)[]> Rules = new(StringComparer.Ordinal)
    {
        ["status"] =
        [
            (R(@"^请输入有限的 dBA 数值|^请输入 .*dBA"), ThresholdOutOfRangeText),
            (R(@"正在应用上一项阈值|阈值在应用期间发生变化|完成后即可修改阈值|当前无法修改阈值"), "正在应用阈值，请稍候再修改。"),
            (R(@"高噪记录未能自动恢复"), "新阈值已生效，但高噪记录没能自动继续。请点“开始高噪记录”重新开始。"),
            (R(@"无法保存 dBA 阈值|新阈值未保存"), "阈值没能保存，已保留原来的阈值。请检查磁盘空间和写入权限后重试。"),
            (R(@"阈值设置"), "上次保存的阈值没能读取。请重新填写阈值（20–140 dBA）。"),
            (R(@"阈值"), "新阈值没能应用，已保留原来的阈值。请稍后再试，还不行请联系在线客服。"),
            (R(@"空间不足|可用空间"), "磁盘空间不足，新的录音暂时不能保存。请清理磁盘或更换保存位置。"),
            (R(@"素材|initial|manifest\.json|响应初始音频"), "声音素材缺失。请重新安装软件，或点“查看帮助”。"),
            (R(@"模型|分类|识别"), "声音识别暂时不可用。请重新安装软件，或点“查看帮助”。"),
            (R(@"削波"), "麦克风音量过大。请调低麦克风音量。"),
            (R(@"丢帧|无效采样|影响估算"), "声音输入不稳定。请检查麦克风。"),
            (R(@"没能核对噪音响应"), "没能核对噪音响应的试用次数或会员状态。请检查网络后再试。"),
            (R(@"试用次数已用完"), "噪音响应的免费试用次数已用完，或会员已到期。请到“会员”页开通会员后再打开。"),
            (R(@"响应"), "噪音响应已关闭。请重新打开。"),
            (R(@"事件检测|证据|高噪计数|采集批次|审计|高噪记录"), "高噪记录暂停了。点“恢复高噪记录”继续。"),
            (R(@"收音|录音设备|麦克风|输入流"), "收音设备连接中断。正在自动重连，也可以检查设备连接。"),
            (R(@"存储|迁移|保存位置|目录"), "保存位置暂时不可用。请检查保存位置后重试。"),
        ],
        ["response"] =
        [
            (R(@"^正在新建规则|^正在编辑“"), string.Empty),
            (R(@"^已启用“(.+?)”"), "已启用“$1”"),
            (R(@"播放库为空"), "还没有播放音频，规则没有保存。请先点“导入音频”。"),
            (R(@"规则未保存|规则历史超过|删除墓碑|音频修订历史|响应内容未保存|音频未删除"), "规则没能保存。请重试，还不行请联系在线客服。"),
            (R(@"^响应已由用户手动开启"), "噪音响应已打开"),
            (R(@"^响应已关闭|^捕获 profile 已切换|^响应恢复边界未知"), "噪音响应已关闭"),
            (R(@"^正在开启响应"), "正在打开…"),
            (R(@"^点击“试听响应”后"), string.Empty),
            (R(@"^试听请求已发送"), "正在试听…"),
            (R(@"^试听请求不可用"), "暂时无法试听"),
            (R(@"^已保存.*音量|^已应用 \d+ 个默认播放设备|^已修复已保存的"), "已保存"),
            (R(@"^已把具体端点填入|^输出选择已变化"), string.Empty),
            (R(@"^本规则播放库已刷新"), string.Empty),
            (R(@"^已从本规则移除“(.+?)”"), "已移除“$1”"),
            (R(@"^已将“(.+?)”导入"), "已导入“$1”"),
            (R(@"^内容已验证"), string.Empty),
            (R(@"Windows 输出设备|输出设备监视|枚举 Windows 输出"), "播放设备暂时不可用。请检查播放设备后点“刷新”。"),
        ],
        ["devices"] =
        [
            (R(@"^已读取 \d+ 个录音设备"), string.Empty),
            (R(@"^收音设备更改已暂存|^高噪记录正在运行或暂停"), "停止高噪记录后才能更换设备"),
            (R(@"^高噪记录已停止；已暂存"), "点“应用选择”切换设备"),
            (R(@"^高噪记录已停止；可更改收音设备"), string.Empty),
            (R(@"^正在应用收音设备选择"), "正在切换…"),
            (R(@"^已恢复跟随 Windows 默认|^已应用收音设备"), "已切换"),
            (R(@"已选择当前 Windows 默认收音设备|已将 Windows 默认收音设备固定|本次已固定为|^尚未保存收音设备选择"), string.Empty),
            (R(@"Windows 输出设备|输出设备监视|枚举 Windows 输出|播放设备"), "播放设备暂时不可用。请检查播放设备后点“刷新”。"),
        ],
        ["input"] =
        [
            (R(@"削波"), "实时声音：麦克风音量过大"),
            (R(@"无效采样|丢帧|影响估算|输入流故障"), "实时声音：声音输入不稳定，请检查麦克风"),
            (R(@"^实时声音：正在自动重连"), "实时声音：正在自动重连"),
            (R(@"^实时声音：(?:不可用|受限) · (.+)$"), "实时声音：$1"),
        ],
        ["statistics"] = [(R(@"统计"), "统计没能读取，请稍后再试。")],
        ["settings"] =
        [
            (R(@"^已自动保存|^已加载本机留存设置|^设置已保存并用于后续写入|^未请求开机启动"), string.Empty),
            (R(@"^已为当前 Windows 用户启用|^已取消当前 Windows 用户"), string.Empty),
            (R(@"开机启动"), "开机启动没能设置，请重试"),
            (R(@"留存设置"), "设置没能读取，已使用默认值"),
        ],
        ["storage"] =
        [
            (R(@"^本次启动正在使用：(.+)$"), "$1"),
            (R(@"^迁移尚未完成|仍待安全清理|^本次启动未完成目录迁移"), "保存位置还没切换完成。点“重试”继续。"),
            (R(@"^本次启动未发现待执行的存储目录迁移|^没有待清理的旧存储目录"), string.Empty),
            (R(@"已完成目录复制|已完成此前迁移|^本次启动已启用新目录"), "已切换到新位置"),
            (R(@"控制信息"), "保存位置读取失败，已改用默认位置"),
        ],
    };

    /// <summary>
    /// Consulted only when no rule matched and the text looks like a failure. "playback" has no
    /// rule list, so each of its failure messages lands here.
    /// </summary>
    private static readonly Dictionary<string, string> FailureText = new(StringComparer.Ordinal)
    {
        ["response"] = "噪音响应出了问题。请重试，还不行请联系在线客服。",
        ["devices"] = "收音设备暂时不可用。请检查设备连接后点“刷新”。",
        ["playback"] = "播放设备暂时不可用。请检查播放设备后点“刷新”。",
        ["settings"] = "设置没能保存，请重试",
        ["storage"] = "保存位置暂时不可用。请检查保存位置后重试。",
    };

    internal static string For(string mode, string raw)
    {
        // A null raw value becomes empty, and whitespace-only input returns empty without logging.
        var text = raw?.Trim() ?? string.Empty;
        if (text.Length == 0) return string.Empty;
        // A null mode becomes "", which has no rules, so the text goes straight to the failure and
        // jargon checks.
        var previous = mode ?? string.Empty;

        // "device" (singular) is separate from the "devices" rule set and skips both Map and
        // logging.
        if (previous == "device") return DeviceSummary(text);

        var mapped = Map(previous, text, out var failure);
        // For example, status text "无法保存 dBA 阈值" is rewritten to the save message and, because it
        // contains "无法", the original is logged.
        if (failure || (!string.Equals(mapped, text, StringComparison.Ordinal) && Failure.IsMatch(text)))
            LanlemexUiLog.Write("界面原文（" + previous + "）", text);
        return mapped;
    }

    private static string Map(string mode, string text, out bool failure)
    {
        failure = false;
        if (Keep.IsMatch(text)) return text;

        if (Rules.TryGetValue(mode, out var modeRules))
            foreach (var (pattern, replacement) in modeRules)
            {
                var match = pattern.Match(text);
                // Result expands $1 from this match, so "已将“鼓声”导入播放库" becomes "已导入“鼓声”".
                if (match.Success) return match.Result(replacement);
            }

        // Unmatched "input" text always passes through unchanged, even when it contains failure
        // words or jargon.
        if (mode == "input") return text;
        if (Failure.IsMatch(text))
        {
            failure = true;
            return mode == "status" ? Unknown : FailureText.GetValueOrDefault(mode, Unknown);
        }

        // Non-failure text containing jargon, such as "会话已建立", becomes empty; anything else is
        // shown as is.
        return Jargon.IsMatch(text) ? string.Empty : text;
    }

    private static string DeviceSummary(string text)
    {
        // "麦克风 A · 已连接（默认）" gives "麦克风 A · 已连接", and "麦克风 A · 断开" gives "麦克风 A · 未连接". Parts after
        // the second are dropped, and input without a separator is returned as given.
        var parts = text.Split(" · ", StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (parts.Length < 2) return text;
        var state = parts[1].StartsWith("已连接", StringComparison.Ordinal) ? "已连接" : "未连接";
        return parts[0] + " · " + state;
    }
}
