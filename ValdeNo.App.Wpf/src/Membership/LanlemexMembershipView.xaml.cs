/*
 * A WPF user control that drives phone-number sign-in and membership purchase by sending named
 * commands to the shared MembershipBridgeClient and redrawing itself from each returned
 * MembershipSnapshot. Most actions go through RunAsync, which sets a busy flag that disables
 * buttons, renders the snapshot into both the account page and the plans page, and raises
 * StateChanged. After an order is created, its id is held in _activeOrderId. While that order's QR
 * panel is live, a two-second poll timer and a one-second countdown timer run, and success is
 * handled once per order id. Switching plans, leaving the plans page or exiting cancels an open
 * order. The host supplies ShowToast and listens to BackRequested.
 */
using System.Collections.ObjectModel;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using ValdeNo.App.Wpf.Services;

namespace ValdeNo.App.Wpf.Membership;

/// <summary>会员原生视图：手机号登录，以及登录后的套餐、支付和开通结果。</summary>
public partial class LanlemexMembershipView : UserControl
{
    /// <summary>
    /// Mode strings passed to ShowAsync. They are also stored in _returnTo so that Back can reopen
    /// the page that opened this one.
    /// </summary>
    internal const string AccountMode = "account";
    internal const string PlansMode = "plans";
    internal const string CodeSentText = "验证码已发送，请查收短信。";
    internal const string SignedOutText = "已退出登录。";
    internal const string NotForSaleText = "暂未开放购买";
    internal const string SignInForPricesText = "登录后查看会员价格";

    /// <summary>
    /// All three timers tick on the UI dispatcher. The resend timer counts down the SMS wait, the
    /// poll timer queries the tracked order, and the countdown timer refreshes its remaining-time
    /// text.
    /// </summary>
    private readonly DispatcherTimer _resendTimer = new() { Interval = TimeSpan.FromSeconds(1) };
    private readonly DispatcherTimer _pollTimer = new() { Interval = TimeSpan.FromSeconds(2) };
    private readonly DispatcherTimer _countdownTimer = new() { Interval = TimeSpan.FromSeconds(1) };
    private readonly ObservableCollection<PlanCardItem> _cards = [];
    /// <summary>
    /// Seconds left before another code may be requested. Zero means the send button can be enabled
    /// again.
    /// </summary>
    private int _resendSeconds;
    private bool _busy;
    /// <summary>
    /// Set while a payment query is in flight, so a tick that arrives before the previous query
    /// returns is skipped.
    /// </summary>
    private bool _polling;
    private string? _selectedPlanId;
    /// <summary>
    /// The order whose QR panel is shown. Null means no order is tracked, and RenderPayment,
    /// polling and the countdown ignore any payment whose id differs.
    /// </summary>
    private string? _activeOrderId;
    /// <summary>
    /// Records which order's success was already handled. Polling and several click handlers all
    /// call HandleSuccessAsync, so this keeps the toast and refresh to one run per order.
    /// </summary>
    private string? _handledSuccessOrderId;
    /// <summary>
    /// Page to reopen on Back. Null means Back hides the control and raises BackRequested.
    /// </summary>
    private string? _returnTo;
    private UniformGrid? _plansGrid;

    /// <summary>
    /// Matches exactly eleven digits starting with 1, e.g. "13800000000". Callers trim the input
    /// first.
    /// </summary>
    private static readonly Regex PhonePattern = new(@"^1\d{10}$", RegexOptions.CultureInvariant);

    public LanlemexMembershipView()
    {
        InitializeComponent();
        // The count is clamped at zero. UpdateSendCodeButton stops this timer once the count
        // reaches zero.
        _resendTimer.Tick += (_, _) => { _resendSeconds = Math.Max(0, _resendSeconds - 1); UpdateSendCodeButton(); };
        // The async handler is fire-and-forget. The _polling flag in PollPaymentAsync keeps
        // queries from overlapping.
        _pollTimer.Tick += async (_, _) => await PollPaymentAsync();
        _countdownTimer.Tick += (_, _) => UpdateCountdown();
        PlansList.ItemsSource = _cards;
        BenefitsList.ItemsSource = MembershipBenefits.Items;
        PlansSubtitleText.Text = "本机分析 · 声音不上传";
    }

    internal Action<string, bool>? ShowToast { get; set; }
    internal Action<MembershipSnapshot>? StateChanged { get; set; }
    internal event EventHandler? BackRequested;
    internal IReadOnlyList<PlanCardItem> Cards => _cards;
    /// <summary>
    /// True only when an order is tracked and the bridge's last snapshot still reports that same
    /// order as not terminal. This decides whether a cancel_payment command is sent.
    /// </summary>
    internal bool HasOpenOrder => _activeOrderId is { } orderId
        && Bridge.Last?.Payment is { Terminal: false } payment
        && payment.OrderId == orderId;

    private static MembershipBridgeClient Bridge => MembershipBridgeClient.Shared;
    /// <summary>
    /// The plans page counts as shown only when both the control and the page are visible.
    /// </summary>
    private bool PlansVisible => Visibility == Visibility.Visible && PlansPage.Visibility == Visibility.Visible;

    internal async Task ShowAsync(string mode, string? returnTo = null)
    {
        var plans = mode == PlansMode;
        // Going from the plans page to the account page cancels an open order before the pages
        // switch.
        if (!plans && PlansVisible)
        {
            await CancelOpenOrderAsync();
        }
        // Overwritten on every call, so a call without returnTo clears any earlier return target.
        _returnTo = returnTo;
        AccountPage.Visibility = plans ? Visibility.Collapsed : Visibility.Visible;
        PlansPage.Visibility = plans ? Visibility.Visible : Visibility.Collapsed;
        Visibility = Visibility.Visible;
        Theme.LanlemexMotion.PlayAppear(plans ? PlansPage : AccountPage);
        // The cached snapshot is drawn at once so the page is filled before the fresh "state"
        // reply arrives.
        if (Bridge.Last is { } cached)
        {
            Render(cached);
        }
        var state = await RunAsync("state");
        // Signed-in users on the plans page get a "refresh" for current plans. Signed-out users on
        // the account page get a login session opened if none exists.
        if (plans && state?.Available == true && state.SignedIn)
        {
            await RunAsync("refresh");
        }
        else if (!plans && state?.Available == true && !state.SignedIn && !state.LoginOpen)
        {
            await RunAsync("begin_login");
        }
    }

    /// <summary>
    /// Each command's snapshot is rendered and broadcast. Busy is cleared in finally, so an
    /// exception from SendAsync still re-enables the buttons, and the exception then reaches the
    /// caller.
    /// </summary>
    private async Task<MembershipSnapshot?> RunAsync(string command, object? payload = null)
    {
        SetBusy(true);
        try
        {
            var state = await Bridge.SendAsync(command, payload);
            Render(state);
            StateChanged?.Invoke(state);
            return state;
        }
        finally
        {
            SetBusy(false);
        }
    }

    private void SetBusy(bool busy)
    {
        _busy = busy;
        LoginButton.IsEnabled = !busy;
        RefreshButton.IsEnabled = !busy;
        SignOutButton.IsEnabled = !busy;
        PlansRefreshButton.IsEnabled = !busy;
        PlansLoginButton.IsEnabled = !busy;
        // Pay also needs a selected plan, not just an idle view.
        PayButton.IsEnabled = !busy && _selectedPlanId is not null;
        TestPayButton.IsEnabled = !busy;
        RegenerateButton.IsEnabled = !busy;
        UpdateSendCodeButton();
    }

    private void UpdateSendCodeButton()
    {
        // Stopping the timer here lets it end itself when the count reaches zero, so the tick
        // handler needs no check of its own.
        if (_resendSeconds <= 0) _resendTimer.Stop();
        SendCodeButton.Content = _resendSeconds > 0 ? $"{_resendSeconds} 秒后重发" : "获取验证码";
        SendCodeButton.IsEnabled = !_busy && _resendSeconds <= 0;
    }

    private void Render(MembershipSnapshot state)
    {
        LoginPanel.Visibility = state.SignedIn ? Visibility.Collapsed : Visibility.Visible;
        AccountPanel.Visibility = state.SignedIn ? Visibility.Visible : Visibility.Collapsed;
        AccountPhoneText.Text = state.AccountLabel;
        // Removes the gift marker from the status text before it is shown.
        AccountStatusText.Text = "会员状态：" + state.Status.Replace("（赠送）", "");
        AccountExpiryText.Text = "到期时间：" + state.Expiry;
        DevicesList.ItemsSource = state.Devices;
        NoDevicesText.Visibility = state.Devices.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        // When signed in, or when no login session is open, there is no countdown. Otherwise the
        // bridge's count is adopted only when it differs from the local one, so re-rendering an
        // unchanged snapshot does not restart the count. Example: a local count of 42 and a bridge
        // value of 60 resets the count to 60 and starts the timer.
        if (state.SignedIn || !state.LoginOpen) _resendSeconds = 0;
        else if (state.ResendSeconds > 0 && state.ResendSeconds != _resendSeconds)
        {
            _resendSeconds = state.ResendSeconds;
            _resendTimer.Start();
        }
        UpdateSendCodeButton();
        AccountNoticeText.Text = state.Message;
        RenderPlans(state);
    }

    private void RenderPlans(MembershipSnapshot state)
    {
        PlansAccountText.Text = state.SignedIn ? state.AccountLabel : "未登录";
        MemberStatusCard.Visibility = state.IsMember ? Visibility.Visible : Visibility.Collapsed;
        MemberStatusText.Text = "当前会员：噪音监测 · 到期时间：" + state.Expiry;
        PayButton.Content = state.IsMember ? "续费" : "立即支付";
        AutomationNameOf(PayButton, state.IsMember ? "续费" : "立即支付");
        // Plans are listed only when the service is available, the user is signed in and at least
        // one plan exists. The info card below covers each of the other three cases.
        var hasPlanList = state is { Available: true, SignedIn: true } && state.Plans.Count > 0;
        if (!state.Available)
        {
            ShowInfo("会员服务暂未开放购买", state.Message.Length > 0 ? state.Message : "会员服务暂时不可用，请稍后再试。", login: false);
        }
        else if (!state.SignedIn)
        {
            ShowInfo(SignInForPricesText, string.Empty, login: true);
        }
        else if (state.Plans.Count == 0)
        {
            ShowInfo(NotForSaleText, state.Message, login: false);
        }
        else
        {
            InfoCard.Visibility = Visibility.Collapsed;
        }
        PlansList.Visibility = hasPlanList ? Visibility.Visible : Visibility.Collapsed;
        PayPanel.Visibility = hasPlanList ? Visibility.Visible : Visibility.Collapsed;
        if (hasPlanList)
        {
            SyncCards(state.Plans);
        }
        else
        {
            // With no plan list the selection is dropped as well, so the next SetBusy keeps Pay
            // disabled.
            _cards.Clear();
            _selectedPlanId = null;
        }
        UpdatePayAmount();
        RenderPayment(state);
        ApplyResponsiveLayout();
    }

    private void ShowInfo(string title, string text, bool login)
    {
        InfoCard.Visibility = Visibility.Visible;
        InfoTitleText.Text = title;
        InfoText.Text = text;
        InfoText.Visibility = text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        PlansLoginButton.Visibility = login ? Visibility.Visible : Visibility.Collapsed;
    }

    private void SyncCards(IReadOnlyList<MembershipPlan> plans)
    {
        // Cards are rebuilt only when the count differs or SequenceEqual finds a plan that is
        // unequal under MembershipPlan's default equality; otherwise the existing card objects are
        // kept. With more than one plan, permanent plans get a wide card.
        if (_cards.Count != plans.Count
            || !_cards.Select(c => c.Plan).SequenceEqual(plans))
        {
            _cards.Clear();
            var wide = plans.Count > 1;
            foreach (var plan in plans)
            {
                _cards.Add(new PlanCardItem(plan, wide && plan.IsPermanent));
            }
        }
        // The previous selection is kept if its id is still listed; otherwise DefaultSelection
        // picks one. If that returns null, nothing is selected and Pay stays disabled.
        var selected = plans.FirstOrDefault(p => p.Id == _selectedPlanId)
            ?? MembershipPlanText.DefaultSelection(plans);
        Select(selected?.Id);
    }

    private void Select(string? planId)
    {
        _selectedPlanId = planId;
        foreach (var card in _cards)
        {
            card.IsSelected = card.Plan.Id == planId;
        }
        PayButton.IsEnabled = !_busy && planId is not null;
        UpdatePayAmount();
    }

    private void UpdatePayAmount()
    {
        // The amount comes from the selected card rather than _selectedPlanId, so it shows a dash
        // whenever no card is selected.
        var plan = _cards.FirstOrDefault(c => c.IsSelected)?.Plan;
        PayAmountRun.Text = plan?.PriceNumber ?? "—";
        AutomationNameOf(PayAmountText, plan is null ? "实付" : "实付 ¥" + plan.PriceNumber);
    }

    private static void AutomationNameOf(DependencyObject element, string name)
    {
        System.Windows.Automation.AutomationProperties.SetName(element, name);
    }

    private void RenderPayment(MembershipSnapshot state)
    {
        var payment = state.Payment;
        // The QR panel appears only for the tracked order of a signed-in user. Any mismatch hides
        // it and stops both timers.
        if (_activeOrderId is null || payment is null || payment.OrderId != _activeOrderId || !state.SignedIn)
        {
            QrPanel.Visibility = Visibility.Collapsed;
            StopPaymentTimers();
            return;
        }
        QrPanel.Visibility = Visibility.Visible;
        QrImage.Visibility = Visibility.Collapsed;
        TestOrderPanel.Visibility = Visibility.Collapsed;
        ResultPanel.Visibility = Visibility.Collapsed;
        QrCaptionText.Text = "微信扫码支付";
        // Checks run in this order: success, then any other terminal state, then a live order that
        // shows a QR image, a test panel or an error offering regeneration.
        if (payment.Succeeded)
        {
            ShowResult(true, "开通成功", state.IsMember ? "到期时间：" + state.Expiry : "会员已开通", regenerate: false);
            PaymentStatusText.Text = payment.Status;
            StopPaymentTimers();
            return;
        }
        if (payment.Terminal)
        {
            // A status of pending verification hides Regenerate and asks the user to refresh
            // later. Expired or otherwise closed orders offer a new code.
            var unverified = payment.Status.Contains("待核实", StringComparison.Ordinal);
            var text = unverified
                ? "付款结果还在核实，稍后点下方“刷新”查看。"
                : payment.Status.Contains("过期", StringComparison.Ordinal)
                    ? "二维码已过期，没有扣款。可以重新生成。"
                    : "这笔订单已关闭，没有扣款。可以重新生成。";
            ShowResult(false, payment.Status.Length > 0 ? payment.Status : "订单已关闭", text, regenerate: !unverified);
            PaymentStatusText.Text = string.Empty;
            StopPaymentTimers();
            return;
        }
        // For a live order, the timers start even when the QR image could not be decoded, so
        // polling continues behind the error message.
        var image = MembershipPlanText.DecodeQr(payment.Qr);
        if (image is not null)
        {
            QrImage.Source = image;
            QrImage.Visibility = Visibility.Visible;
        }
        else if (state.TestMode && payment.TestMode)
        {
            TestOrderPanel.Visibility = Visibility.Visible;
            QrCaptionText.Text = "测试订单";
        }
        else
        {
            ShowResult(false, "二维码暂不可用", "请点“重新生成”再试一次。", regenerate: true);
        }
        PaymentStatusText.Text = payment.Status;
        UpdateCountdown();
        if (!_pollTimer.IsEnabled) _pollTimer.Start();
        if (!_countdownTimer.IsEnabled) _countdownTimer.Start();
    }

    private void ShowResult(bool success, string title, string text, bool regenerate)
    {
        ResultPanel.Visibility = Visibility.Visible;
        SuccessMark.Visibility = success ? Visibility.Visible : Visibility.Collapsed;
        ResultTitleText.Text = title;
        ResultText.Text = text;
        RegenerateButton.Visibility = regenerate ? Visibility.Visible : Visibility.Collapsed;
        QrCaptionText.Text = success ? "付款成功" : "微信扫码支付";
    }

    private void UpdateCountdown()
    {
        var payment = Bridge.Last?.Payment;
        // Skips when the last snapshot belongs to another order or is terminal. This keeps the
        // final status set by RenderPayment from being overwritten.
        if (payment is null || payment.OrderId != _activeOrderId || payment.Terminal) return;
        var countdown = MembershipPlanText.Countdown(payment.ExpiresAt, DateTimeOffset.UtcNow);
        PaymentStatusText.Text = countdown.Length > 0 ? payment.Status + " · " + countdown : payment.Status;
    }

    private void StopPaymentTimers()
    {
        _pollTimer.Stop();
        _countdownTimer.Stop();
    }

    private async Task PollPaymentAsync()
    {
        // Skips when a query is in flight, no order is tracked, or the plans page is hidden. The
        // timer keeps ticking in those cases; RenderPayment or StopPaymentTimers stops it.
        if (_polling || _activeOrderId is null || !PlansVisible) return;
        _polling = true;
        try
        {
            var state = await Bridge.SendAsync("query_payment");
            // 轮询返回前用户可能切了视图/取消了订单——丢弃结果，别把状态串到别处。
            if (_activeOrderId is null) return;
            Render(state);
            StateChanged?.Invoke(state);
            await HandleSuccessAsync(state);
        }
        finally
        {
            _polling = false;
        }
    }

    private async Task HandleSuccessAsync(MembershipSnapshot? state)
    {
        // Runs only for a successful payment of the tracked order that was not handled yet.
        // _handledSuccessOrderId is reset only when a new order is created.
        if (state?.Payment is { Succeeded: true } payment
            && payment.OrderId == _activeOrderId
            && _handledSuccessOrderId != payment.OrderId)
        {
            _handledSuccessOrderId = payment.OrderId;
            StopPaymentTimers();
            ShowToast?.Invoke("开通成功", false);
            await RunAsync("refresh");
        }
    }

    private async Task CreateOrderAsync()
    {
        if (_busy || _selectedPlanId is not { } planId) return;
        // Any earlier open order is cancelled first, so Regenerate replaces an order rather than
        // adding one. Clearing _activeOrderId makes a poll that returns during the request discard
        // its result.
        await CancelOpenOrderAsync();
        PayNoticeText.Visibility = Visibility.Collapsed;
        _activeOrderId = null;
        var state = await RunAsync("create_order", new { planId, silent = true });
        // RunAsync rendered this reply while no order was tracked, which hid the QR panel. After
        // the new id is stored, the payment is rendered again. HandleSuccessAsync also covers an
        // order that is already paid in the first reply.
        if (state?.Ok == true && state.Payment is { } payment)
        {
            _activeOrderId = payment.OrderId;
            _handledSuccessOrderId = null;
            RenderPayment(state);
            Theme.LanlemexMotion.PlayAppear(QrPanel);
            await HandleSuccessAsync(state);
        }
        else
        {
            var notice = state?.Message is { Length: > 0 } message ? message : "会员服务暂时不可用，请稍后重试。";
            PayNoticeText.Text = notice;
            PayNoticeText.Visibility = Visibility.Visible;
            ShowToast?.Invoke(notice, true);
        }
    }

    internal async Task CancelOpenOrderAsync()
    {
        // HasOpenOrder depends on _activeOrderId, so it must be read before the id is cleared.
        var hadOrder = HasOpenOrder;
        _activeOrderId = null;
        StopPaymentTimers();
        QrPanel.Visibility = Visibility.Collapsed;
        if (hadOrder)
        {
            var state = await Bridge.SendAsync("cancel_payment");
            StateChanged?.Invoke(state);
        }
    }

    /// <summary>
    /// Blocking variant used at shutdown. It waits up to three seconds for the cancel; a timeout
    /// simply returns, and a failure is logged instead of thrown.
    /// </summary>
    internal void CancelOpenOrderOnExit()
    {
        if (!HasOpenOrder) return;
        _activeOrderId = null;
        StopPaymentTimers();
        try
        {
            // Task.Run starts SendAsync away from the UI synchronization context, so blocking the
            // UI thread with Wait does not hold up its continuations.
            Task.Run(() => Bridge.SendAsync("cancel_payment")).Wait(TimeSpan.FromSeconds(3));
        }
        catch (AggregateException error)
        {
            LanlemexUiLog.Write("会员组件", "关闭时取消订单失败：" + error.InnerException?.Message);
        }
    }

    private async void PlanCard_OnClick(object sender, RoutedEventArgs e)
    {
        // Clicking the card that is already selected does nothing. Choosing another plan cancels
        // the open order, so no QR code for the previous plan stays up.
        if (sender is Button { DataContext: PlanCardItem card } && card.Plan.Id != _selectedPlanId)
        {
            Select(card.Plan.Id);
            PayNoticeText.Visibility = Visibility.Collapsed;
            await CancelOpenOrderAsync();
        }
    }

    private async void Pay_OnClick(object sender, RoutedEventArgs e)
    {
        await CreateOrderAsync();
    }

    private async void Regenerate_OnClick(object sender, RoutedEventArgs e)
    {
        await CreateOrderAsync();
    }

    private async void TestPay_OnClick(object sender, RoutedEventArgs e)
    {
        // 门卫：仅测试模式且存在已打开的(未终态)订单时可点。
        if (_busy || Bridge.Last is not { TestMode: true, Payment: { TestMode: true, Terminal: false } } || !HasOpenOrder)
        {
            return;
        }
        // A failed test payment shows the bridge message or a generic notice. Success goes through
        // the same once-per-order handling as polling.
        var state = await RunAsync("test_pay");
        if (state?.Ok != true)
        {
            ShowToast?.Invoke(state?.Message is { Length: > 0 } m ? m : "会员服务暂时不可用，请稍后重试。", true);
            return;
        }
        await HandleSuccessAsync(state);
    }

    /// <summary>
    /// Opens the account page with the plans page as return target. Login_OnClick then comes back
    /// to plans after sign-in.
    /// </summary>
    private async void PlansLogin_OnClick(object sender, RoutedEventArgs e) => await ShowAsync(AccountMode, PlansMode);

    private void PlansGrid_OnLoaded(object sender, RoutedEventArgs e)
    {
        _plansGrid = sender as UniformGrid;
        ApplyResponsiveLayout();
    }

    private void PlansContent_OnSizeChanged(object sender, SizeChangedEventArgs e) => ApplyResponsiveLayout();

    private void ApplyResponsiveLayout()
    {
        var width = PlansContent.ActualWidth;
        if (width <= 0) return;
        // Columns receives the content width, the card count, 140 and 12. The grid is updated only
        // when the result changes.
        var columns = MembershipPlanText.Columns(width, _cards.Count, 140, 12);
        if (_plansGrid is not null && _plansGrid.Columns != columns) _plansGrid.Columns = columns;
        // A single plan card is capped at 300 wide and centred.
        PlansList.MaxWidth = _cards.Count == 1 ? 300 : double.PositiveInfinity;
        PlansList.HorizontalAlignment = _cards.Count == 1 ? HorizontalAlignment.Center : HorizontalAlignment.Stretch;

        // Below 720 wide, the benefits, pay and QR sections stack in rows 0 to 2, each spanning
        // all three columns. Otherwise they sit side by side in columns 0 to 2, and benefits spans
        // all columns when the pay panel is hidden.
        var stacked = width < 720;
        PlaceSection(BenefitsPanel, row: 0, column: 0, stacked || PayPanel.Visibility != Visibility.Visible);
        PlaceSection(PayPanel, row: stacked ? 1 : 0, column: stacked ? 0 : 1, stacked);
        PlaceSection(QrPanel, row: stacked ? 2 : 0, column: stacked ? 0 : 2, stacked);
        BenefitsColumn.Width = new GridLength(1, GridUnitType.Star);
        PayColumn.Width = stacked ? new GridLength(0) : new GridLength(1, GridUnitType.Star);
        QrColumn.Width = stacked ? new GridLength(0) : GridLength.Auto;
        QrPanel.HorizontalAlignment = stacked ? HorizontalAlignment.Center : HorizontalAlignment.Stretch;
        BenefitsPanel.Margin = stacked
            ? new Thickness(0, 0, 0, 12)
            : PayPanel.Visibility != Visibility.Visible ? new Thickness(0) : new Thickness(0, 0, 8, 0);
        PayPanel.Margin = stacked
            ? new Thickness(0, 0, 0, 12)
            : new Thickness(8, 0, 8, 0);
        QrPanel.Margin = stacked ? new Thickness(0) : new Thickness(8, 0, 0, 0);
    }

    private static void PlaceSection(FrameworkElement element, int row, int column, bool stacked)
    {
        Grid.SetRow(element, row);
        Grid.SetColumn(element, column);
        Grid.SetColumnSpan(element, stacked ? 3 : 1);
    }

    /// <summary>
    /// Returns false only when the last snapshot reports the service as available. With no
    /// snapshot, or an unavailable service, it shows a notice and a toast and returns true.
    /// </summary>
    private bool NotReady()
    {
        var state = Bridge.Last;
        if (state is { Available: true }) return false;
        var notice = state?.Message is { Length: > 0 } message ? message : "会员服务暂时不可用，请稍后再试。";
        AccountNoticeText.Text = notice;
        ShowToast?.Invoke(state?.BridgeMissing == true ? "会员组件缺失，重新安装可恢复" : "会员服务即将上线", false);
        return true;
    }

    private async void SendCode_OnClick(object sender, RoutedEventArgs e)
    {
        if (_busy || _resendSeconds > 0) return;
        // Fetches state when nothing is cached, so NotReady has a snapshot to judge.
        if (Bridge.Last is null) await RunAsync("state");
        if (NotReady()) return;
        var phone = PhoneBox.Text.Trim();
        if (!PhonePattern.IsMatch(phone))
        {
            AccountNoticeText.Text = "请输入 11 位手机号。";
            return;
        }
        // Opens a login session first if the bridge reports none, and stops if that command does
        // not report Ok.
        if (Bridge.Last is { LoginOpen: false } && (await RunAsync("begin_login"))?.Ok != true) return;
        var state = await RunAsync("send_code", new { phone });
        if (state is { Ok: true })
        {
            if (state.Message.Length == 0) AccountNoticeText.Text = CodeSentText;
            CodeBox.Focus();
        }
    }

    private async void Login_OnClick(object sender, RoutedEventArgs e)
    {
        // The phone number is checked again, but only the code is sent, since the phone number
        // went with send_code.
        if (_busy || NotReady()) return;
        if (!PhonePattern.IsMatch(PhoneBox.Text.Trim()))
        {
            AccountNoticeText.Text = "请输入 11 位手机号。";
            return;
        }
        var code = CodeBox.Text.Trim();
        if (code.Length == 0)
        {
            AccountNoticeText.Text = "请输入验证码。";
            return;
        }
        if (TermsCheckBox.IsChecked != true)
        {
            AccountNoticeText.Text = "请先阅读并同意用户协议与隐私政策。";
            return;
        }
        var state = await RunAsync("verify_code", new { code, accepted = true });
        if (state is { Ok: true, SignedIn: true })
        {
            CodeBox.Clear();
            TermsCheckBox.IsChecked = true;
            ShowToast?.Invoke("已登录：" + state.AccountLabel, false);
            // Returns to the plans page only when it was the page that opened the account page.
            if (_returnTo == PlansMode) await ShowAsync(PlansMode);
        }
    }

    private async void Refresh_OnClick(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        // "refresh" is sent only for an available, signed-in state; any other state gets a plain
        // "state" query.
        var state = await RunAsync(Bridge.Last is { Available: true, SignedIn: true } ? "refresh" : "state");
        var toast = state?.BridgeMissing == true ? "会员组件缺失，重新安装可恢复"
            : state?.Available != true ? "会员服务即将上线"
            : state.Ok ? "已刷新"
            : state.Message;
        ShowToast?.Invoke(toast, false);
        // A refresh can also reveal a payment that succeeded, for example one that was pending
        // verification.
        await HandleSuccessAsync(state);
    }

    private async void SignOut_OnClick(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        var state = await RunAsync("sign_out");
        // A null reply, or one still signed in, means sign-out did not take effect, so nothing is
        // cleared.
        if (state is null || state.SignedIn) return;
        _activeOrderId = null;
        StopPaymentTimers();
        PhoneBox.Clear();
        CodeBox.Clear();
        TermsCheckBox.IsChecked = true;
        ShowToast?.Invoke(SignedOutText, false);
        // A new login session is opened only while the account page is on screen.
        if (state.Available && !state.LoginOpen && IsVisible && AccountPage.IsVisible)
        {
            await RunAsync("begin_login");
        }
        // A message from the bridge is kept; the sign-out text is used only when the notice is
        // empty.
        if (AccountNoticeText.Text.Length == 0) AccountNoticeText.Text = SignedOutText;
    }

    private async void OpenPlans_OnClick(object sender, RoutedEventArgs e) => await ShowAsync(PlansMode, AccountMode);

    private void Link_OnClick(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: string url } && !Theme.LanlemexLinks.TryOpen(url))
        {
            ShowToast?.Invoke("没能打开浏览器。请检查默认浏览器设置后再试。", true);
        }
    }

    private async void Back_OnClick(object sender, RoutedEventArgs e)
    {
        // Both values are captured before any await, because ShowAsync changes the visible page
        // and overwrites _returnTo.
        var wasPlans = PlansVisible;
        var returnTo = _returnTo;
        if (wasPlans)
        {
            await CancelOpenOrderAsync();
        }
        else if (Bridge.Last is { LoginOpen: true, SignedIn: false })
        {
            // Leaving an unfinished sign-in cancels the session and resets the resend countdown.
            // The reply is only broadcast, not rendered.
            var cancelled = await Bridge.SendAsync("cancel_login");
            _resendSeconds = 0;
            _resendTimer.Stop();
            StateChanged?.Invoke(cancelled);
        }
        if (returnTo is not null)
        {
            await ShowAsync(returnTo);
            return;
        }
        Visibility = Visibility.Collapsed;
        BackRequested?.Invoke(this, EventArgs.Empty);
    }
}
