/*
 * Keeps the shell integration in step with retention settings: registers start with Windows,
 * creates the notification-area icon only when closing the window should continue monitoring in
 * the background, and brings the window back on an external request. The icon is removed only
 * while the window is visible, and showing the window runs the tray check again.
 */
using System.Windows;
using ValdeNo.App.Wpf.Services;
using ValdeNo.Presentation.Settings;

namespace ValdeNo.App.Wpf;

/// <summary>
/// The window's place in the Windows shell: start with Windows, the notification-area icon while
/// monitoring continues hidden, and activation requests from a second start.
/// </summary>
public partial class MainWindow
{
    /// <summary>
    /// Demo input and a missing composition both turn background monitoring off, whatever the close
    /// setting says.
    /// </summary>
    private bool IsBackgroundMonitoringRequested =>
        _composition is not null &&
        !_useDemoInput &&
        _viewModel.RetentionSettings?.CurrentSettings.CloseWindowBehavior ==
            RetentionCloseWindowBehavior.RequestBackgroundMonitoring;

    private void SynchronizeWindowsStartupPreference(bool validatePublishedExecutable)
    {
        // Without a registration or loaded settings, there is nothing to apply.
        var registration = _windowsStartupRegistration;
        var settings = _viewModel.RetentionSettings;
        if (registration is null || settings is null)
        {
            return;
        }

        try
        {
            registration.Apply(
                settings.CurrentSettings.RequestStartWithWindows,
                validatePublishedExecutable);
        }
        catch (Exception exception) when (
            exception is System.IO.IOException or
            UnauthorizedAccessException or
            System.Security.SecurityException or
            InvalidOperationException)
        {
            LanlemexUiLog.Write("开机启动", exception.Message);
            _viewModel.ReportOperationalFailure(DescribeFailure("设置开机启动", exception));
        }
    }

    private void SynchronizeSystemTrayPreference()
    {
        if (IsBackgroundMonitoringRequested && !_isClosing)
        {
            // The icon is created once and reused; its exit action flags an exit request before
            // closing the window.
            _systemTrayController ??= new SystemTrayController(
                ShowAndActivateFromExternalRequest,
                () =>
                {
                    _exitRequested = true;
                    Close();
                });
            UpdateSystemTrayStatus();
            return;
        }

        // A hidden window keeps its icon, otherwise the user could not reach it again.
        if (_systemTrayController is not null && !_isHiddenToTray)
        {
            _systemTrayController.Dispose();
            _systemTrayController = null;
        }
    }

    private bool ShouldContinueInSystemTray() =>
        IsBackgroundMonitoringRequested && _systemTrayController is not null;

    private void UpdateSystemTrayStatus()
    {
        var tray = _systemTrayController;
        if (tray is null)
        {
            return;
        }

        tray.UpdateStatus(_hasStorageAdmissionRefreshFault
            ? "保存位置需要处理"
            : _viewModel.LiveInputStatusText);
    }

    internal void ShowAndActivateFromExternalRequest()
    {
        // Once closing is allowed, external activation requests are ignored.
        if (_allowWindowClose)
        {
            return;
        }

        ShowInTaskbar = true;
        Show();
        // Cleared after Show, so the display demand and tray checks below see a visible window.
        _isHiddenToTray = false;
        if (WindowState == WindowState.Minimized)
        {
            WindowState = WindowState.Normal;
        }

        Activate();
        RefreshLiveMonitoringDisplayDemand();
        UpdateSystemTrayStatus();
        // The icon was kept only for the hidden window; it goes when the preference is off.
        SynchronizeSystemTrayPreference();
    }
}
