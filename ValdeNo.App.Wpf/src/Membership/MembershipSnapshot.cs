/*
 * Turns one reply line from the membership process into an immutable snapshot for the UI. Parse
 * reads the top-level ok and error fields, then an optional state object with login, devices,
 * plans and payment inside it. Any field that is missing or has the wrong JSON kind falls back to
 * a fixed default through Text and Bool. The user-facing message is passed through Friendly, which
 * swaps machine-shaped or known phrases for fixed sentences. Missing() is the baseline both for an
 * absent component and for a reply that is not valid JSON, and IsMember and AccountLabel derive
 * display values from the parsed fields.
 */
namespace ValdeNo.App.Wpf.Membership;

using System.Collections.Generic;

/// <summary>
/// 会员登录链路的不可变快照，来自一台隔离会员进程的一行回复。
///
/// 这是渲染模型，不是协议本身：<see cref="MembershipProtocol"/> 只负责"字节到这条记录"的合法性，
/// 记录本身不联网、不含会员流程的判定。判定都在 TypeScript 那边（协议与
/// 编排是契约）。有意不含回复协议里的 `machineCode`、`sessionId`、`orderId`、`payUrl`、
/// `qrUrl`、`challengeId` 或 `invoiceText`——前四者按令牌/凭据对待，其余是订阅支付
/// 切片才会一并到位的字段；现在就加进来只会变成没有调用方的死状态。
///
/// <see cref="Message"/> 已经过用户可见化（<see cref="Friendly"/>）：`available=false` 是产品
/// 常态，会员未开放必须是人话而不是技术词。
/// </summary>
internal sealed record MembershipSnapshot(
    /// <summary>会员进程是否拿到了一个合法、解析得开的回复——回复的这个直接意思，不等于 <see langword="ok"/>。</summary>
    bool Ok,
    /// <summary>会员组件根本没跑起来，例如没有随包附上 `membership-login.mjs`。
    /// 这是**组件缺失**，不是"暂时登不上"。</summary>
    bool BridgeMissing,
    /// <summary>会员的产品开关——`VALDENO_MEMBERSHIP_AVAILABLE`。
    /// 跟"这台电脑已完成真实会员校验"是两回事。现实里产品常态就是关着的，UI 必须照实说"尚未开放"，
    /// 不能一打开就冒出个登录框、谎称"可登录"。</summary>
    bool Available,
    bool SignedIn,
    /// <summary>已登录账号的手机号；未登录时为 null。</summary>
    string Phone,
    /// <summary>人话状态，例 `会员有效` / `会员已过期` / `会员尚未开放`：<see cref="IsMember"/> 按它的前缀判断。</summary>
    string Status,
    /// <summary>套餐名；无有效权利时为 null。</summary>
    string Plan,
    /// <summary>到期日或 "—"。</summary>
    string Expiry,
    /// <summary>本机当前是否授权——注意它独立于 <see cref="SignedIn"/>（离线宽限期内账号已退出那刻授权仍可能在）。</summary>
    bool Authorized,
    /// <summary>面向用户的说明，已经 <see cref="Friendly"/> 过；可能为空串（例如刚打开登录框、还什么都没说时）。</summary>
    string Message,
    bool LoginOpen,
    bool SmsAvailable,
    bool HasCode,
    int ResendSeconds,
    IReadOnlyList<MembershipDevice> Devices,
    /// <summary>可兑换套餐；后端关写路径时此列表为空。</summary>
    IReadOnlyList<MembershipPlan> Plans)
{
    /// <summary>会员尚未开放（后端尚待审核与生产配置，或产品开关关着时没有任何原话）。</summary>
    internal const string ComingSoonText = "会员服务暂时不可用，请稍后再试。";

    /// <summary>会员购买尚未开放时的说明。</summary>
    internal const string FreeUseText = "会员服务暂未开放购买。";

    /// <summary>暂时连不上——含 `连不上`/`网络` 这类"暂时性不可用"的原话一起归到这里。</summary>
    internal const string NetworkText = "暂时连不上会员服务，请检查网络后重试。";

    /// <summary>组件缺失——**不是**"暂时登不上"：
    /// 这份安装坏了，重连重试只会永远转圈，正确出路是**重新安装**。</summary>
    internal const string MissingText = "会员组件缺失，重新安装可恢复。";

    /// <summary>兜底——不像给用户看的原话（没有中文，或夹着成串的拉丁字母）一律换成这句。</summary>
    internal const string GenericText = "会员服务暂时不可用，请稍后重试。";

    /// <summary>组件缺失时的快照；回复解析不了时也以它为底。</summary>
    internal static MembershipSnapshot Missing() => new(
        Ok: false, BridgeMissing: true, Available: false, SignedIn: false,
        Phone: null, Status: "未登录", Plan: null, Expiry: "—",
        Authorized: false, Message: MissingText,
        LoginOpen: false, SmsAvailable: false, HasCode: false, ResendSeconds: 0,
        Devices: System.Array.Empty<MembershipDevice>(), Plans: System.Array.Empty<MembershipPlan>());

    /// <summary>本次登录挑战编号（发了验证码就有、验证成功就没）。</summary>
    internal string ChallengeId { get; init; }

    /// <summary>本次环境是否**显式**选用测试配置（`VALDENO_MEMBERSHIP_API=test`）；用户默认配置下为假。</summary>
    internal bool TestMode { get; init; }

    /// <summary>会员进程回复里的付款信息；没有时为 null。</summary>
    internal MembershipPayment Payment { get; init; }

    /// <summary>已登录且**当前有效**的会员。
    /// 用 `会员有效` 前缀而非整句相等：离线宽限期内系统仍会标注"距离下次必须联网确认还有 N 天"
    /// 之类的附注，有附注的有效会员同样算数。</summary>
    internal bool IsMember => SignedIn && Status.StartsWith("会员有效", System.StringComparison.Ordinal);

    /// <summary>数据行右侧只读标签：已登录显示掩码手机号，否则「未登录」。</summary>
    internal string AccountLabel => !SignedIn ? "未登录" : MaskPhone(Phone);

    /// <summary>
    /// 把会员进程吐出来的一行（<see cref="MembershipProtocol"/> 已校验过恰好一行）解析成快照。
    ///
    /// JSON 只在这一个文件里出现（JSON 文本只在边界出现）。认知不出的字段一律按
    /// "缺"处理而不是猜——所有读取器（<see cref="Text"/>/<see cref="Bool"/>）对类型不符都返
    /// 回 null/false。回复不是合法 JSON 时记一笔日志，返回带 <see cref="GenericText"/> 的快照。
    /// </summary>
    internal static MembershipSnapshot Parse(string line)
    {
        // Only JsonException is caught. A malformed line is logged and yields the Missing baseline
        // with BridgeMissing cleared and GenericText as the message, so bad JSON is not shown as a
        // broken install.
        try
        {
            using var document = System.Text.Json.JsonDocument.Parse(line);
            var root = document.RootElement;

            // ok counts only as the JSON literal true, so "true" as a string or 1 reads as false.
            var ok = root.TryGetProperty("ok", out var okProp) && okProp.ValueKind == System.Text.Json.JsonValueKind.True;
            var error = Text(root, "error");

            // 会员引擎把每次执行的结果装在 state 里（code/membership/login.ts 的 LoginState）；
            // notice 是它即将展示的那句话。state 缺失（例如还没见过联网结果就要登录）时两层都照常工作。
            var state = root.TryGetProperty("state", out var stateProp) && stateProp.ValueKind == System.Text.Json.JsonValueKind.Object
                ? stateProp
                : default;
            // When state is absent or not an object it stays a default element, and every stateOk
            // guard below falls back: Status becomes "未登录", Expiry becomes "—", the flags are
            // false and the lists are empty.
            var stateOk = state.ValueKind == System.Text.Json.JsonValueKind.Object;
            var available = stateOk && Bool(state, "available"); // 会员引擎回的是产品开关（authenticator.ts）
            var notice = stateOk ? Text(state, "notice") : null;
            // On success only notice is shown; on failure error wins over notice. For example,
            // with ok=false, error="网络错误" and notice set, raw is the error text, and Friendly
            // turns it into NetworkText.
            var raw = ok ? notice ?? string.Empty : error ?? notice ?? string.Empty;

            var login = stateOk && state.TryGetProperty("login", out var loginProp) && loginProp.ValueKind == System.Text.Json.JsonValueKind.Object
                ? loginProp
                : default;
            // LoginOpen means state.login is an object. SmsAvailable, HasCode, ResendSeconds and
            // ChallengeId are read only in that case, so they reset whenever the login object
            // disappears.
            var loginOpen = login.ValueKind == System.Text.Json.JsonValueKind.Object;

            var devices = new List<MembershipDevice>();
            if (stateOk && state.TryGetProperty("devices", out var devicesProp) && devicesProp.ValueKind == System.Text.Json.JsonValueKind.Array)
            {
                foreach (var d in devicesProp.EnumerateArray())
                {
                    // A device with no id or lastSeen gets empty strings, and one with no name is
                    // shown as "这台电脑". current is true only for the literal true.
                    devices.Add(new MembershipDevice(Text(d, "id") ?? string.Empty, Text(d, "name") ?? "这台电脑", Text(d, "lastSeen") ?? string.Empty, Bool(d, "current")));
                }
            }

            // plans[]：可兑换套餐；解析不出的套餐会被丢弃（MembershipPlan.Parse）。
            var plans = new List<MembershipPlan>();
            if (stateOk && state.TryGetProperty("plans", out var plansProp) && plansProp.ValueKind == System.Text.Json.JsonValueKind.Array)
            {
                foreach (var p in plansProp.EnumerateArray())
                {
                    // A plan that MembershipPlan.Parse returns as null is dropped, so one bad
                    // entry does not hide the others.
                    var plan = MembershipPlan.Parse(p);
                    if (plan is not null)
                    {
                        plans.Add(plan);
                    }
                }
            }

            // The payment property is handed to MembershipPayment.Parse without checking its JSON
            // kind first, unlike login, devices and plans.
            var payment = stateOk && state.TryGetProperty("payment", out var paymentProp)
                ? MembershipPayment.Parse(paymentProp)
                : null;

            // ResendSeconds is taken only from a number that fits an Int32, so 2.5 or an
            // out-of-range value becomes 0. Plans are stored in the order returned by
            // MembershipPlanText.Order, not in reply order.
            return new MembershipSnapshot(
                Ok: ok,
                BridgeMissing: false,
                Available: available,
                SignedIn: stateOk && Bool(state, "signedIn"),
                Phone: stateOk ? Text(state, "phone") : null,
                Status: stateOk ? Text(state, "status") ?? "未登录" : "未登录",
                Plan: stateOk ? Text(state, "plan") : null,
                Expiry: stateOk ? Text(state, "expiry") ?? "—" : "—",
                Authorized: stateOk && Bool(state, "authorized"),
                Message: Friendly(raw, available),
                LoginOpen: loginOpen,
                SmsAvailable: loginOpen && Bool(login, "smsAvailable"),
                HasCode: loginOpen && Bool(login, "hasCode"),
                ResendSeconds: loginOpen && login.TryGetProperty("resendSeconds", out var resend) && resend.ValueKind == System.Text.Json.JsonValueKind.Number && resend.TryGetInt32(out var seconds) ? seconds : 0,
                Devices: devices,
                Plans: MembershipPlanText.Order(plans))
            {
                ChallengeId = loginOpen ? Text(login, "challengeId") : null,
                TestMode = stateOk && Bool(state, "testMode"),
                Payment = payment,
            };
        }
        catch (System.Text.Json.JsonException ex)
        {
            ValdeNo.App.Wpf.Services.LanlemexUiLog.Write("会员组件", "回复不是合法 JSON：" + ex.Message);
            // The with-expression keeps Missing()'s signed-out defaults but clears BridgeMissing,
            // because the component did run and only its reply was unreadable.
            return Missing() with { BridgeMissing = false, Message = GenericText };
        }
    }

    // ------------------------------------------------------------------
    // 用户可见文案的归一化
    // ------------------------------------------------------------------

    /// <summary>
    /// 把会员进程回的人话原文整形成**用户看得懂的一句话**。
    ///
    /// 原文留空串而 `available` 为 true → 还没有需要翻面的登录结果，返回空串；
    /// 原文留空串而 `available` 为假 → **产品关的正常状态**，返回 `ComingSoonText`。
    /// 命中「尚待审核与生产配置」→ 换成会员未开放；「连不上」/「网络」→ 归到暂时连不上。
    /// 其余原文不含中文、或含 4 个及以上拉丁字母（`405`、`DPAPI access denied`、一行英文堆栈这类
    /// 给机器看的形状）→ 整句换成 `GenericText`；否则**一字不改地留下**——它本来就是会员引擎对用户说的话。
    /// </summary>
    internal static string Friendly(string raw, bool available)
    {
        // null and whitespace-only text both collapse to the empty string here.
        var text = raw?.Trim() ?? string.Empty;
        if (text.Length == 0)
        {
            // With empty text, available=true returns "" (nothing to show yet), while
            // available=false returns ComingSoonText, which is the normal state when the product
            // switch is off.
            return available ? string.Empty : ComingSoonText;
        }

        // Every non-empty raw text is logged before it is rewritten, so the original wording stays
        // in the log even when the user sees a fixed sentence.
        ValdeNo.App.Wpf.Services.LanlemexUiLog.Write("会员组件原话", text);

        // The order of checks matters: a text containing both this phrase and "网络" maps to
        // ComingSoonText, not NetworkText.
        if (text.Contains("尚待审核与生产配置", System.StringComparison.Ordinal))
        {
            return ComingSoonText;
        }

        if (text.Contains("连不上", System.StringComparison.Ordinal) || text.Contains("网络", System.StringComparison.Ordinal))
        {
            return NetworkText;
        }

        // CJK means the range U+4E00 to U+9FFF, and only ASCII letters are counted. "验证码错误" is
        // kept as is; "DPAPI 失败" has 5 Latin letters and "405" has no CJK, so both become
        // GenericText; "短信 ok" has 2 letters and is kept.
        var hasCjk = System.Linq.Enumerable.Any(text, static c => c >= '一' && c <= '鿿');
        var latinCount = System.Linq.Enumerable.Count(text, static c => c is >= 'a' and <= 'z' or >= 'A' and <= 'Z');
        if (!hasCjk || latinCount >= 4)
        {
            return GenericText;
        }

        return text;
    }

    /// <summary>
    /// 把手机号遮成 `138****1234`；绝不在 UI 明文落地。形状非法则原样（或「已登录」）。
    /// </summary>
    internal static string MaskPhone(string phone)
    {
        // A leading "+86" is removed, along with any spaces after it, before the shape check.
        var digits = phone?.Trim() ?? string.Empty;
        if (digits.StartsWith("+86", System.StringComparison.Ordinal))
        {
            digits = digits[3..].Trim();
        }

        // Anything that is not exactly 11 ASCII digits is returned as the stripped text, or as
        // "已登录" when nothing is left.
        if (digits.Length != 11
            || !System.Linq.Enumerable.All(digits, char.IsAsciiDigit))
        {
            return digits.Length == 0 ? "已登录" : digits;
        }

        // The first 3 and last 4 digits are kept: "+86 13812345678" becomes "138****5678".
        return string.Concat(digits.AsSpan(0, 3), "****".AsSpan(), digits.AsSpan(7));
    }

    // ------------------------------------------------------------------
    // 平台解析器（JSON 文本只在这一个文件里出现）
    // ------------------------------------------------------------------

    private static string Text(System.Text.Json.JsonElement element, string name) => element.ValueKind == System.Text.Json.JsonValueKind.Object
        && element.TryGetProperty(name, out var p)
        && p.ValueKind == System.Text.Json.JsonValueKind.String
            ? p.GetString()
            : null;

    /// <summary>
    /// Like Text, Bool never throws on shape. It returns true only for a literal true on an object
    /// element, and false for a missing property, for false, for any other kind, or when the
    /// element is not an object.
    /// </summary>
    private static bool Bool(System.Text.Json.JsonElement element, string name) =>
        element.ValueKind == System.Text.Json.JsonValueKind.Object
        && element.TryGetProperty(name, out var p)
        && p.ValueKind == System.Text.Json.JsonValueKind.True;
}
