/*
 * Glue code for the main window's custom chrome. It routes storage admission refresh failures onto
 * the UI thread, where they clear the stale admission and report the failure. It folds
 * configuration audit results into the evidence storage status. A one-time initializer wires
 * keyboard shortcuts, the first-run notice, membership bridge callbacks and status-title syncing.
 * Other methods turn raw monitoring messages into short titles, show timed toasts, export
 * diagnostics, and lend the product settings content to another host and take it back. Most paths
 * share _viewModel, the single _lanlemexSettingsWindow and the single _lanlemexToastTimer.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using ValdeNo.App.Wpf.Services;
using ValdeNo.App.Wpf.Theme;
using ValdeNo.Application.Storage;

namespace ValdeNo.App.Wpf;

public partial class MainWindow
{
    private void StorageAdmissionRefreshScheduler_OnRefreshFailed(object? sender, StorageAdmissionRefreshFailedEventArgs e)
    {
        ArgumentNullException.ThrowIfNull(e);
        // Events from any scheduler other than the current _storageAdmissionRefreshScheduler are
        // dropped, so a replaced scheduler's late failure cannot clear the admission that belongs
        // to its successor.
        if (sender is not PeriodicStorageAdmissionRefreshScheduler scheduler
            || !ReferenceEquals(_storageAdmissionRefreshScheduler, scheduler))
        {
            return;
        }

        // The message is built once on the raising thread, and the queued UI action only captures
        // the resulting string.
        var failure = DescribeFailure("本地证据留存定期评估", e.Exception) + "；旧准入结果已清除，新的音频证据不会据此获得许可。";
        QueueUiAction(() =>
        {
            // The check is repeated inside the queued action because the window may start closing,
            // or the scheduler may be swapped, between raising the event and running this code.
            if (_isClosing || !ReferenceEquals(_storageAdmissionRefreshScheduler, scheduler))
            {
                return;
            }

            // The fault flag is set and the admission is cleared before anything is reported, so
            // no report is shown while the old admission still grants permission; nothing in this
            // method resets the flag.
            _hasStorageAdmissionRefreshFault = true;
            _viewModel.EvidenceStorage.ClearAdmission();
            _viewModel.EvidenceStorage.ReportPeriodicAdmissionRefreshFailure(failure);
            _viewModel.ReportOperationalFailure(failure);
            UpdateSystemTrayStatus();
        });
    }

    /// <summary>
    /// Failures win over successes: if either completion has a failure, only the failing messages
    /// are joined and reported as an error, both to storage status and as an operational failure.
    /// Otherwise only Completed entries are summarized and other statuses are silently left out.
    /// For example, threshold Completed plus retention in some other non-failing status yields just
    /// the threshold message; if neither completed, a fixed no-pending text is shown.
    /// </summary>
    private void ReportConfigurationAuditCompletions(ConfigurationAuditCompletion thresholdCompletion, ConfigurationAuditCompletion retentionCompletion)
    {
        ArgumentNullException.ThrowIfNull(thresholdCompletion);
        ArgumentNullException.ThrowIfNull(retentionCompletion);
        var completions = new[] { thresholdCompletion, retentionCompletion };
        var failures = completions.Where(completion => completion.HasFailure).ToArray();
        if (failures.Length != 0)
        {
            var message = "设置已保存但审计未完整：" + string.Join("；", failures.Select(completion => completion.UserVisibleMessage));
            _viewModel.EvidenceStorage.ReportConfigurationAuditStatus(message, true);
            _viewModel.ReportOperationalFailure(message);
            return;
        }

        var completed = completions
            .Where(completion => completion.Status == ConfigurationAuditCompletionStatus.Completed)
            .ToArray();
        var summary = completed.Length == 0
            ? "没有待写入的配置变更审计。"
            : string.Join("；", completed.Select(completion => completion.UserVisibleMessage));
        _viewModel.EvidenceStorage.ReportConfigurationAuditStatus(summary, false);
    }

    private void InitializeLanlemexChrome()
    {
        // The guard keeps repeated calls from subscribing PreviewKeyDown, Loaded, Closing and
        // PropertyChanged handlers a second time.
        if (_lanlemexChromeInitialized)
        {
            return;
        }

        _lanlemexChromeInitialized = true;
        PreviewKeyDown += LanlemexShortcuts_OnPreviewKeyDown;
        InitializeSupportCard();
        InitializeRedesign();
        InitializeMembershipBridgeSurface();

        // The first-run notice is only scheduled for a real composition, never in demo input mode.
        if (_composition is not null && !_useDemoInput)
        {

            Loaded += (_, _) => ShowFirstRunPrivacyNoticeOnce();
        }

        _viewModel.PropertyChanged += (_, args) =>
        {
            if (args.PropertyName == nameof(ValdeNo.Presentation.ViewModels.MonitoringViewModel.MonitoringStatusText))
            {
                MonitoringStatusTitleText.Text = DescribeStatusTitle(_viewModel.MonitoringStatusText);
            }
        };
        // The handler above only fires on later changes, so the title is seeded here with the
        // current status.
        MonitoringStatusTitleText.Text = DescribeStatusTitle(_viewModel.MonitoringStatusText);
        // The panel's DataContext is bound to this window's StorageLocationState instead of being
        // inherited from the window's DataContext.
        StorageLocationPanel.SetBinding(DataContextProperty, new System.Windows.Data.Binding(nameof(StorageLocationState)) { Source = this });
    }

    /// <summary>
    /// Removes the content from its card and gives it the view model explicitly, because once
    /// detached it no longer inherits a DataContext. The caller must place the returned element in
    /// a new parent; ReturnProductSettings undoes this.
    /// </summary>
    internal FrameworkElement DetachProductSettings()
    {
        ProductSettingsCard.Child = null;
        ProductSettingsContent.DataContext = _viewModel;
        return ProductSettingsContent;
    }

    internal void ReturnProductSettings()
    {
        // Handles hosts that are Decorators or Panels; any other parent type is left untouched.
        switch (ProductSettingsContent.Parent)
        {
            case Decorator decorator:
                decorator.Child = null;
                break;
            case Panel panel:
                panel.Children.Remove(ProductSettingsContent);
                break;
        }

        // Clearing the local DataContext lets the content inherit from the card again. The card's
        // child is only reassigned when empty, so calling this twice changes nothing.
        ProductSettingsContent.ClearValue(FrameworkElement.DataContextProperty);
        if (ProductSettingsCard.Child is null)
        {
            ProductSettingsCard.Child = ProductSettingsContent;
        }
    }

    /// <summary>
    /// Checks run in priority order: disk-space keywords first, then the threshold branch, then the
    /// keyword table applied to the prefix, then a generic fallback. A null message is treated as
    /// empty and so ends in the fallback.
    /// </summary>
    internal static string DescribeStatusTitle(string message)
    {
        var text = message ?? string.Empty;
        if (text.Contains("空间不足", StringComparison.Ordinal) || text.Contains("可用空间", StringComparison.Ordinal))
        {
            return "磁盘空间不足";
        }
        if (text.Contains("阈值", StringComparison.Ordinal)
            || (text.StartsWith("请输入", StringComparison.Ordinal) && text.Contains("dBA", StringComparison.Ordinal)))
        {
            // This chain is order-sensitive: the input-prompt case is tested before any substring
            // case, and the reading case is only reached after the in-progress and save cases have
            // been ruled out.
            return text.StartsWith("请输入", StringComparison.Ordinal) ? "填写的阈值不对"
                : text.Contains("高噪记录未能自动恢复", StringComparison.Ordinal) ? "高噪记录没能自动继续"
                : text.Contains("正在", StringComparison.Ordinal) || text.Contains("稍候让", StringComparison.Ordinal)
                    || text.Contains("当前无法修改", StringComparison.Ordinal) ? "正在应用阈值"
                : text.Contains("无法保存", StringComparison.Ordinal) || text.Contains("未保存", StringComparison.Ordinal) ? "阈值没能保存"
                : text.Contains("阈值设置", StringComparison.Ordinal) ? "阈值没能读取"
                : "阈值没能应用";
        }

        // The prefix runs up to the first full-width or ASCII colon. If there is no colon, or it
        // sits at index 0, the whole text is used, so detail text after the colon cannot trigger a
        // match.
        var separator = text.IndexOfAny(['：', ':']);
        var prefix = separator > 0 ? text[..separator] : text;
        // The first matching needle wins in list order, so a prefix that contains both a
        // recognition keyword and the response keyword gets the recognition title, because that
        // entry comes earlier.
        foreach (var (needle, display) in new[]
                 {
                     ("没能核对噪音响应", "噪音响应没有打开"),
                     ("试用次数已用完", "噪音响应需要开通会员"),
                     ("模型", "声音识别暂时不可用"),
                     ("分类", "声音识别暂时不可用"),
                     ("识别", "声音识别暂时不可用"),
                     ("响应", "噪音响应暂时不可用"),
                     ("播放", "噪音响应暂时不可用"),
                     ("麦克风", "收音设备暂时不可用"),
                     ("收音", "收音设备暂时不可用"),
                     ("权限", "收音设备暂时不可用"),
                     ("设备", "收音设备暂时不可用"),
                     ("恢复", "上次没有正常结束"),
                     ("中断", "上次没有正常结束"),
                     ("迁移", "存储位置还没有切换完成"),
                     ("存储", "保存位置暂时不可用"),
                     ("录音", "高噪记录没能保存"),
                     ("保存", "高噪记录没能保存"),
                     ("记录", "高噪记录没能保存")
                 })
        {
            if (prefix.Contains(needle, StringComparison.Ordinal))
            {
                return display;
            }
        }

        return "出了点问题";
    }

    private void MonitoringStatusCard_OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {

        // Runs on both show and hide, and is queued at Loaded priority so the page is refitted
        // after layout has processed the visibility change.
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, FitMonitoringPageToViewport);

        if (sender is not FrameworkElement card || !(bool)e.NewValue)
        {

            return;
        }

        LanlemexMotion.PlayAppear(card);

        if (!LanlemexMotion.MovementEnabled)
        {
            return;
        }

        // Each appearance installs a fresh TranslateTransform, replacing whatever RenderTransform
        // the card had. Keyframe times are fractions of 320 ms, so the card reaches -5 px at 64 ms
        // and 5 px at 128 ms, then settles back to 0.
        var shakeTilt = new TranslateTransform();
        card.RenderTransform = shakeTilt;
        var shakeAnimation = new DoubleAnimationUsingKeyFrames
        {
            Duration = new Duration(TimeSpan.FromMilliseconds(320))
        };
        foreach (var (time, offset) in new[]
        {
            (0.0, 0.0), (0.2, -5), (0.4, 5), (0.6, -3), (0.8, 3), (1.0, 0.0)
        })
        {
            shakeAnimation.KeyFrames.Add(new EasingDoubleKeyFrame(offset, KeyTime.FromPercent(time), LanlemexMotion.Standard));
        }

        shakeTilt.BeginAnimation(TranslateTransform.XProperty, shakeAnimation);
    }

    private void LanlemexShortcuts_OnPreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        var modifiers = System.Windows.Input.Keyboard.Modifiers;
        if (e.Key == System.Windows.Input.Key.Enter && modifiers == System.Windows.Input.ModifierKeys.Control)
        {

            // A click is raised only while the button is enabled, and either the button is visible
            // or the window is visible with navigation index 2 selected.
            if (HighNoiseRecordToggleButton.IsEnabled
                && (HighNoiseRecordToggleButton.IsVisible || (IsVisible && _viewModel.SelectedNavigationIndex == 2)))
            {
                HighNoiseRecordToggleButton.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent, HighNoiseRecordToggleButton));
            }

            // Ctrl+Enter is marked handled even when no click is raised, so it never reaches the
            // focused control.
            e.Handled = true;
        }
        else if (e.Key is System.Windows.Input.Key.OemComma && modifiers == System.Windows.Input.ModifierKeys.Control)
        {
            OpenLanlemexSettings("general");
            e.Handled = true;
        }
        else if (e.Key is System.Windows.Input.Key.F1 && modifiers == System.Windows.Input.ModifierKeys.None)
        {
            OpenFooterLink("help");
            e.Handled = true;
        }
        else if (e.Key is System.Windows.Input.Key.L && modifiers == System.Windows.Input.ModifierKeys.Control)
        {

            // If the log folder cannot be opened, an error toast points the user to exporting logs
            // from settings instead.
            if (!LanlemexLogExport.TryOpenFolder())
            {
                ShowLanlemexToast("没能打开日志文件夹。可以在设置的“帮助与反馈”里导出日志。", isError: true);
            }

            e.Handled = true;
        }
    }

    private void OpenLanlemexSettingsButton_OnClick(object sender, RoutedEventArgs e)
    {
        OpenLanlemexSettings("general");
    }

    internal void OpenLanlemexSettings(string section)
    {
        // An already loaded settings window is reused and switched to the requested section
        // instead of opening a second one.
        if (_lanlemexSettingsWindow is { } existing && existing.IsLoaded)
        {
            existing.ShowSection(section);
            existing.Activate();
            return;
        }
        var window = new LanlemexSettingsWindow(this, section);
        _lanlemexSettingsWindow = window;
        window.Closed += (_, _) => _lanlemexSettingsWindow = null;

        // ShowDialog blocks until the window closes; the Closed handler clears the field so the
        // next call creates a new window.
        window.ShowDialog();
    }

    internal void ShowProductSettingsPage()
    {
        OpenLanlemexSettings("general");
    }

    internal void OpenStorageFolderFromSettings()
    {
        OpenStorageLocationButton_OnClick(this, new RoutedEventArgs());
    }

    /// <summary>
    /// Returns null when the save dialog is cancelled, otherwise a user-facing status line for the
    /// caller to display.
    /// </summary>
    internal string ExportLogsWithDialog(Window owner)
    {
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            AddExtension = true,
            CheckPathExists = true,
            DefaultExt = ".zip",
            FileName = LanlemexLogExport.SuggestedFileName(System.DateTime.Now),
            Filter = "日志压缩包 (*.zip)|*.zip",
            OverwritePrompt = true,
            Title = "导出日志"
        };
        if (dialog.ShowDialog(owner) != true)
        {
            return null;
        }

        // The diagnostic header records time, version, OS, program, data and resource paths and
        // the current status, and ends with an empty entry so the text closes with a newline.
        var content = string.Join(
            Environment.NewLine,
            "噪音监测 · 诊断信息",
            $"导出时间：{DateTime.Now:yyyy-MM-dd HH:mm:ss}",
            $"软件{AboutVersionText}（内部版本 {InternalVersion}）",
            $"系统：{Environment.OSVersion.VersionString}，{(Environment.Is64BitOperatingSystem ? "64" : "32")} 位",
            "程序位置：" + AppContext.BaseDirectory,
            "数据位置：" + LanlemexLaunchOptions.DataRoot,
            "素材位置：" + LanlemexLaunchOptions.ResourceRoot,
            "当前状态：" + DescribeStatusForDiagnostics(),
            string.Empty);
        try
        {
            LanlemexLogExport.Export(dialog.FileName, content);
            ShowLanlemexToast("日志已导出", isError: false);
            return "已导出到 " + dialog.FileName;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or ArgumentException or NotSupportedException)
        {
            LanlemexUiLog.Write("导出日志", ex.Message);
            return "日志没能导出。请换一个保存位置（比如桌面）再试。";
        }
    }

    internal string DescribeStatusForDiagnostics()
    {
        // The status-card text is appended only when it is not blank.
        return
            $"{_viewModel.LiveInputStatusText} · {_viewModel.HighNoiseRecordingStatusText} · 收音设备：{_viewModel.DeviceDetailsText}"
            + (string.IsNullOrWhiteSpace(_viewModel.MonitoringStatusText) ? string.Empty
                : " · 状态卡片原文：" + _viewModel.MonitoringStatusText);
    }

    /// <summary>
    /// This is an async void event handler. When the membership preview is visible it only
    /// navigates to index 5; otherwise the capsule button opens the plans tab and every other
    /// sender opens the account tab.
    /// </summary>
    private async void MembershipEntryButton_OnClick(object sender, RoutedEventArgs e)
    {
        if (IsMembershipPreviewVisible)
        {
            _viewModel.SelectedNavigationIndex = 5;
            return;
        }

        var tab = ReferenceEquals(sender, MemberCapsuleButton) ? "plans" : "account";
        await LanlemexMembershipPanel.ShowAsync(tab);
    }

    private void InitializeMembershipBridgeSurface()
    {
        // The callbacks and the Closing hook are always installed; the initial state fetch below
        // is skipped in preview, demo or composition-less runs.
        LanlemexMembershipPanel.ShowToast = (text, isError) => ShowLanlemexToast(text, isError, 2.6);
        LanlemexMembershipPanel.StateChanged = RenderBridgeMembershipState;
        Closing += (_, _) => LanlemexMembershipPanel.CancelOpenOrderOnExit();
        if (IsMembershipPreviewEnabled || _composition is null || _useDemoInput)
        {
            return;
        }

        Loaded += async (_, _) =>
        {
            try
            {
                // The bridge call starts on the thread pool, and the await resumes on the UI
                // thread, where rendering touches controls. Only InvalidOperationException is
                // caught and logged.
                var state = await System.Threading.Tasks.Task.Run(
                    () => Membership.MembershipBridgeClient.Shared.SendAsync("state"));
                RenderBridgeMembershipState(state);
            }
            catch (InvalidOperationException storageProblem)
            {

                LanlemexUiLog.Write("会员组件", storageProblem.Message);
            }
        };

        // The shared bridge client is disposed when the window closes.
        Closed += (_, _) => Membership.MembershipBridgeClient.Shared.Dispose();
    }

    private void RenderBridgeMembershipState(Membership.MembershipSnapshot state)
    {
        // Bridge state is ignored while preview is enabled, and the account label is passed only
        // when signed in.
        if (!IsMembershipPreviewEnabled)
        {

            RenderLanlemexMembershipCapsules(state.SignedIn, state.SignedIn ? state.AccountLabel : null, state.Authorized);
        }
    }

    private void FooterLinkButton_OnClick(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: string key })
        {
            OpenFooterLink(key);
        }
    }

    internal void OpenFooterLink(string key)
    {
        // The support key does nothing while the support card is enabled.
        if (key == "support" && _supportCardEnabled)
        {
            return;
        }

        if (!LanlemexLinks.TryOpen(key))
        {

            ShowLanlemexToast(LinkOpenFailedText, isError: true);
        }
    }

    private void ShowFirstRunPrivacyNoticeOnce()
    {
        // A marker file in the data root records that the notice was shown; it is checked first
        // and written before the toast.
        var marker = Path.Combine(LanlemexLaunchOptions.DataRoot, "lanlemex-first-run-notice.txt");
        try
        {
            if (File.Exists(marker))
            {
                return;
            }

            Directory.CreateDirectory(Path.GetDirectoryName(marker)!);

            File.WriteAllText(marker, $"第一次打开的说明已在 {DateTime.Now:yyyy-MM-dd HH:mm} 显示过。删除本文件会再显示一次。", new System.Text.UTF8Encoding(true));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Any IO or access error skips the toast entirely, so the notice is shown only after
            // the marker has been written successfully.
            return;
        }

        ShowLanlemexToast("正在用麦克风在本机分析声音，不上传。打开“高噪记录”后，超过阈值的声音才会保存录音。", false, 8);
    }

    /// <summary>
    /// Each call restarts the toast: new text and brush, a fade-in, and a fresh timer whose tick
    /// fades it out. Stopping the previous timer first means a toast shown in quick succession gets
    /// its full duration.
    /// </summary>
    internal void ShowLanlemexToast(string text, bool isError, double seconds = 2.6)
    {
        LanlemexToastText.Text = text;
        LanlemexToast.Background =
            (System.Windows.Media.Brush)FindResource(
                isError ? "LanlemexToastErrorBrush" : "LanlemexToastBrush");
        LanlemexToast.Visibility = Visibility.Visible;
        LanlemexToast.BeginAnimation(OpacityProperty,
            new DoubleAnimation(1, LanlemexMotion.DialogIn) { EasingFunction = LanlemexMotion.Enter });
        if (LanlemexMotion.MovementEnabled)
        {
            var rise = new TranslateTransform(0, 12);
            LanlemexToast.RenderTransform = rise;
            rise.BeginAnimation(TranslateTransform.YProperty,
                new DoubleAnimation(12, 0, LanlemexMotion.DialogIn) { EasingFunction = LanlemexMotion.Enter });
        }

        _lanlemexToastTimer?.Stop();
        _lanlemexToastTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(seconds) };
        _lanlemexToastTimer.Tick += (_, _) =>
        {
            _lanlemexToastTimer?.Stop();
            var fade = new DoubleAnimation(0, LanlemexMotion.DialogOut) { EasingFunction = LanlemexMotion.Exit };
            fade.Completed += (_, _) =>
            {
                // Visibility is set to Hidden only if the opacity really reached near zero, so the
                // toast is not hidden while it is still showing.
                if (LanlemexToast.Opacity <= 0.01)
                {
                    LanlemexToast.Visibility = Visibility.Hidden;
                }
            };
            LanlemexToast.BeginAnimation(OpacityProperty, fade);
        };
        _lanlemexToastTimer.Start();
    }

    private void RenderLanlemexMembershipCapsules(bool signedIn, string? accountLabel, bool memberActive)
    {
        AccountCapsuleText.Text = signedIn ? MaskAccount(accountLabel) : "未登录";
        AccountAvatar.Background = (System.Windows.Media.Brush)FindResource(signedIn
            ? "LanlemexAvatarSignedInBrush"
            : "LanlemexAvatarBrush");
        if (AccountAvatar.Child is System.Windows.Shapes.Path avatar)
        {
            avatar.Stroke = (System.Windows.Media.Brush)FindResource(
                signedIn ? "LanlemexWhiteBrush" : "LanlemexAvatarIconBrush");
        }

        // Tag is set to "Active" or null as the marker for an active membership.
        MemberCapsuleButton.Tag = memberActive ? "Active" : null;
        MemberCrown.Fill = (System.Windows.Media.Brush)FindResource(memberActive
            ? "LanlemexWhiteBrush"
            : "LanlemexCrownBrush");
    }

    /// <summary>
    /// An 11-character all-ASCII-digit label keeps its first 3 and last 4 characters, so
    /// "12345678901" becomes "123****8901". Other labels are only trimmed, and a blank label gets a
    /// generic signed-in text.
    /// </summary>
    internal static string MaskAccount(string? label)
    {
        if (string.IsNullOrWhiteSpace(label))
        {
            return "已登录账号";
        }

        var trimmed = label.Trim();
        return trimmed.Length == 11 && trimmed.All(char.IsAsciiDigit)
            ? $"{trimmed[..3]}****{trimmed[7..]}"
            : trimmed;
    }

    /// <summary>
    /// True while recording is active or a sound response is playing.
    /// </summary>
    private bool IsBusyForUpdate => _viewModel.IsRuntimeRecordingActive || _viewModel.SoundResponse is { IsResponsePlaying: true };
    internal Membership.LanlemexUpdateCheck.Result? LastAutoUpdateResult { get; private set; }
    /// <summary>
    /// Equals the application's base directory.
    /// </summary>
    internal static string InstallRoot => AppContext.BaseDirectory;
}
