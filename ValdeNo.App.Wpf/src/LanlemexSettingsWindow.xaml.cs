/*
 * Runs the settings dialog, which has three sections: general, about and feedback. Radio buttons
 * switch between them, and one panel shows at a time. While the dialog is open it borrows the
 * product settings content from the owner window and hands it back on close. The update area shows
 * a cached automatic check result or runs a new check, and its button then switches between
 * checking and downloading. The feedback area exports logs or opens the log folder. Escape closes
 * the dialog and Ctrl+L opens the log folder.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using ValdeNo.App.Wpf.Membership;
using ValdeNo.App.Wpf.Services;
using ValdeNo.App.Wpf.Theme;

namespace ValdeNo.App.Wpf;

public partial class LanlemexSettingsWindow : Window
{
    internal const string SectionGeneral = "general";
    internal const string SectionAbout = "about";
    internal const string SectionFeedback = "feedback";

    private readonly MainWindow _owner;
    private LanlemexUpdateCheck.Result? _updateResult;

    internal LanlemexSettingsWindow(MainWindow owner, string section)
    {
        _owner = owner;
        // Sets the WPF owner window, while _owner keeps the typed reference that later calls into
        // MainWindow use.
        Owner = owner;
        InitializeComponent();
        AboutVersionText.Text = MainWindow.AboutVersionShortText;
        // A cached automatic result is shown only when it reports an update or tampering;
        // otherwise the update status is left as it was.
        if (owner.LastAutoUpdateResult is { } cached
            && (cached.HasUpdate || cached.Tampered))
        {
            ShowUpdateResult(cached);
        }
        // The owner detaches its settings content to host it here, and the Closed handler returns
        // it, so these two calls always come as a pair.
        ProductSettingsHost.Child = owner.DetachProductSettings();
        Closed += (_, _) => owner.ReturnProductSettings();
        PreviewKeyDown += OnPreviewKeyDown;
        // Entry: unified dialog motion.
        Loaded += (_, _) => LanlemexMotion.PlayDialogIn(Card);
        // This runs after InitializeComponent because it needs the named nav buttons and panels.
        ShowSection(section);
    }

    /// <summary>
    /// Builds a new array on each access; the first entry is the fallback section.
    /// </summary>
    private (RadioButton Nav, FrameworkElement Panel, string Name)[] Sections =>
    [
        (NavGeneral, SectionGeneralPanel, SectionGeneral),
        (NavAbout, SectionAboutPanel, SectionAbout),
        (NavFeedback, SectionFeedbackPanel, SectionFeedback)
    ];

    internal void ShowSection(string section)
    {
        // An unknown name falls back to the first entry, so ShowSection("x") opens the general
        // panel.
        var target = Sections.FirstOrDefault(item => item.Name == section, Sections[0]);
        target.Nav.IsChecked = true;
        // Applied explicitly because setting IsChecked on a button that is already checked raises
        // no Checked event.
        ApplySection(target.Name);
    }

    private void Nav_OnChecked(object sender, RoutedEventArgs e)
    {
        // The section name comes from the button's Tag, and events are ignored until the window
        // has finished initializing.
        if (sender is RadioButton { Tag: string section } && IsInitialized)
            ApplySection(section);
    }

    /// <summary>
    /// Section switch: shows only the selected panel, plays its appear motion,
    /// then scrolls the host back to the top.
    /// </summary>
    private void ApplySection(string section)
    {
        // Returns while the named panels do not exist yet.
        if (SectionGeneralPanel is null || SectionFeedbackPanel is null)
            return;

        foreach (var item in Sections)
        {
            var on = item.Name == section;
            // Collapsed rather than hidden, so the inactive panels take no layout space.
            item.Panel.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
            if (on)
                LanlemexMotion.PlayAppear(item.Panel);
        }

        SectionHost.ScrollToTop();
    }

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            Close();
            e.Handled = true;
        }
        else if (e.Key == Key.L
            && Keyboard.Modifiers == ModifierKeys.Control)
        {
            OpenLogFolder();
            e.Handled = true;
        }
    }

    private void CloseButton_OnClick(object sender, RoutedEventArgs e) => Close();

    private void OpenLink_OnClick(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: string url }
            && !LanlemexLinks.TryOpen(url))
            _owner.ShowLanlemexToast("没能打开浏览器。请检查默认浏览器设置后再试。", isError: true);
    }

    private async void CheckUpdates_OnClick(object sender, RoutedEventArgs e)
    {
        // When the last result offered an update, the button acts as a download link instead of
        // checking again.
        if (_updateResult is { HasUpdate: true } hit)
        {
            OpenDownload(hit.DownloadUrl);
            return;
        }

        // The button stays disabled while a check is in flight, which prevents overlapping checks.
        CheckUpdatesButton.IsEnabled = false;
        UpdateStatusText.Text = "正在检查…";
        UpdateNotesText.Visibility = Visibility.Collapsed;

        var result = await LanlemexUpdateCheck.CheckAsync(
            MembershipBridgeClient.Shared.BridgePath, "noise-monitor",
            MainWindow.DisplayVersion, MainWindow.InstallRoot);
        ShowUpdateResult(result);

        CheckUpdatesButton.IsEnabled = true;
    }

    internal void ShowUpdateResult(LanlemexUpdateCheck.Result result)
    {
        // The result is stored so the next click can decide between downloading and checking
        // again.
        _updateResult = result;
        UpdateStatusText.Text = result.Tampered
            ? result.Summary + Environment.NewLine + result.IntegrityMessage
            : result.Summary;
        // The caption and the automation name change together, so screen readers announce the
        // current action.
        CheckUpdatesButton.Content = result.HasUpdate ? "去下载" : "检查更新";
        AutomationProperties.SetName(
            CheckUpdatesButton,
            result.HasUpdate ? "去官网下载新版本" : "检查更新");
        // Notes appear only for an update with non-blank notes; otherwise they are cleared and
        // collapsed.
        var hasNotes = result.HasUpdate && !string.IsNullOrWhiteSpace(result.Notes);
        UpdateNotesText.Text = hasNotes ? result.Notes : "";
        UpdateNotesText.Visibility = hasNotes ? Visibility.Visible : Visibility.Collapsed;
    }

    private void OpenDownload(string url)
    {
        try
        {
            // UseShellExecute lets the shell open the URL in the default browser, and using
            // disposes the returned Process handle.
            using var process = Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception exception)
            when (exception is InvalidOperationException or Win32Exception)
        {
            LanlemexUiLog.Write("检查更新", $"打开下载页失败：{exception.Message}");
            _owner.ShowLanlemexToast("没能打开浏览器。请检查默认浏览器设置后再试。", isError: true);
        }
    }

    private void ExportLogs_OnClick(object sender, RoutedEventArgs e)
    {
        var result = _owner.ExportLogsWithDialog(this);
        // A null result leaves the existing status text in place.
        if (result is not null)
            FeedbackStatusText.Text = result;
    }

    private void OpenLogFolder_OnClick(object sender, RoutedEventArgs e) => OpenLogFolder();

    private void OpenLogFolder()
    {
        // When the folder cannot be opened, the message points the user to log export instead.
        if (!LanlemexLogExport.TryOpenFolder())
            FeedbackStatusText.Text = "没能打开日志文件夹。可以改用“导出日志”。";
    }
}
