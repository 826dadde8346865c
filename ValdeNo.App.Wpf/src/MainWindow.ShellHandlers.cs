using System.ComponentModel;
using System.Reflection;
using System.Windows;
using System.Windows.Media;
using ValdeNo.App.Wpf.Membership;
using ValdeNo.Application.Membership;
using ValdeNo.Application.Statistics;
using ValdeNo.Presentation.Models;
using ValdeNo.Presentation.Settings;
using ValdeNo.Presentation.ViewModels;

namespace ValdeNo.App.Wpf;

/// <summary>
/// The window's own event handlers, failure texts and small drawing and statistics helpers.
/// </summary>
public partial class MainWindow
{
    private const double TrendWindowSeconds = 60d;
    private const int DefaultStatisticsDayCount = 7;
    private const string StatisticsTodayRangeTag = "today";
    private const string StatisticsCustomRangeTag = "custom";

    private void ViewModel_OnPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Trend changes arrive with every live snapshot; redraws are coalesced onto the visual
        // refresh timer instead of drawing once per property.
        if (e.PropertyName is nameof(MonitoringViewModel.TrendSamples)
            or nameof(MonitoringViewModel.TrendEmptyText)
            or nameof(MonitoringViewModel.ThresholdDba)
            or nameof(MonitoringViewModel.HasValidInput)
            or null
            or "")
        {
            _visualRefreshPending = true;
            if (!_isClosing && !_visualRefreshTimer.IsEnabled)
            {
                _visualRefreshTimer.Start();
            }
        }
    }

    private void VisualRefreshTimer_OnTick(object? sender, EventArgs e)
    {
        _visualRefreshTimer.Stop();
        if (!_visualRefreshPending || _isClosing)
        {
            return;
        }

        _visualRefreshPending = false;
        DrawInstrumentVisuals();
    }

    private void DeviceSelfCheckTimer_OnTick(object? sender, EventArgs e)
    {
        // The check itself advances with each live snapshot; the timer ends it once its duration
        // has passed even when no snapshot arrives, stops once it is no longer running, or cancels
        // it when the window closes.
        var setup = _viewModel.DeviceSetup;
        if (_isClosing || _composition is null)
        {
            setup.CancelSelfCheck();
            _deviceSelfCheckTimer.Stop();
            return;
        }

        setup.CompleteSelfCheckIfDue(_composition.Clock.MonotonicNow.Elapsed);
        if (setup.SelfCheckState != DeviceSelfCheckState.Running)
        {
            _deviceSelfCheckTimer.Stop();
        }
    }

    /// <summary>
    /// Saves the reference reading typed on the device page against the current device's stable
    /// A-weighted window; the profile is used once this exact chain's capture configuration is
    /// next resolved.
    /// </summary>
    private async void SaveReferenceCalibrationButton_OnClick(object sender, RoutedEventArgs e)
    {
        var settings = _viewModel.CalibrationSettings;
        if (_isClosing
            || _composition is not { } composition
            || _latestCaptureConfiguration?.Device is not { } device)
        {
            return;
        }

        if (!_referenceCalibrationObservations.TryGetReadyObservation(device, out var observation)
            || observation is null)
        {
            settings.ReportReferenceSaveBlocked("当前设备还没有稳定的实际 A 计权 dBFS 窗口；请保持参考声源稳定后再保存。");
            return;
        }

        if (!settings.TryCreateReferenceRequest(observation, composition.Clock, out var request)
            || request is null)
        {
            return;
        }

        try
        {
            var commit = await composition
                .SaveReferenceCalibrationWithAuditAsync(device, request, _startupLifetime.Token)
                .ConfigureAwait(true);
            if (_isClosing)
            {
                return;
            }

            settings.ApplyReferenceSaveResult(commit.ProfileSave);
            var auditFailed = commit.AuditStatus == CalibrationProfileAuditCommitStatus.Failed;
            if (commit.HasCurrentProfile
                && _latestCaptureConfiguration?.Device.Fingerprint != device.Fingerprint)
            {
                settings.ReportReferenceSaveDeferredAfterDeviceChange(!auditFailed);
            }
            else if (auditFailed)
            {
                settings.ReportReferenceAuditFailure(commit.AuditFailureText ?? "校准变更审计未写入。");
            }
        }
        catch (OperationCanceledException) when (_isClosing || _startupLifetime.IsCancellationRequested)
        {
        }
        catch (Exception exception)
        {
            settings.ReportReferenceSaveBlocked(DescribeFailure("保存参考校准档案", exception));
        }
    }

    private void MainWindow_OnSizeChanged(object sender, SizeChangedEventArgs e)
    {
        ApplyAdaptiveStatisticsTrendHeader(e.NewSize.Width);
        FitMonitoringPageToViewport();
    }

    /// <summary>
    /// Windows is signing out or shutting down: pending settings are written now and the window
    /// exits instead of hiding to the tray.
    /// </summary>
    private void Application_OnSessionEnding(object sender, SessionEndingCancelEventArgs e)
    {
        _exitRequested = true;
        FlushPendingThresholdConfirmationForExit();
        FlushPendingRetentionSettingsForExit();
        Close();
    }

    /// <summary>
    /// Saves retention edits still waiting for the auto-save timer. An edit that could remove
    /// recordings is not saved silently: it goes through the confirming save instead, and the exit
    /// waits.
    /// </summary>
    private bool FlushPendingRetentionSettingsForExit()
    {
        RetentionSettingsViewModel? settings = _viewModel.RetentionSettings;
        if (settings is null || !settings.HasUnsavedChanges)
        {
            return true;
        }

        _retentionSettingsSaveTimer.Stop();
        if (_retentionSettingsSaveInProgress || RetentionDraftNeedsDestructivePreview(settings))
        {
            MarkRetentionSettingsSaveRequested();
            _ = SaveAndApplyQueuedRetentionSettingsAsync();
            return false;
        }

        if (!settings.TrySave())
        {
            _viewModel.ReportOperationalFailure(RetentionSettingsSaveFailureMessage);
            return false;
        }

        if (_composition is { IsInitialized: true } composition)
        {
            composition.UpdateStorageRetentionPolicy(settings.CurrentSettings.ToStorageRetentionPolicy());
        }

        return true;
    }

    private static string DescribeFailure(string operation, Exception exception)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(operation);
        return operation + "失败：" + DescribeFailureDetail(exception);
    }

    /// <summary>
    /// The innermost useful message: wrapper exceptions are unwrapped, and a blank message falls
    /// back to the exception type name so the text is never empty.
    /// </summary>
    private static string DescribeFailureDetail(Exception exception)
    {
        ArgumentNullException.ThrowIfNull(exception);
        while (exception is AggregateException { InnerExceptions.Count: 1 } or TargetInvocationException
               && exception.InnerException is { } inner)
        {
            exception = inner;
        }

        return string.IsNullOrWhiteSpace(exception.Message)
            ? exception.GetType().Name
            : exception.Message.Trim();
    }

    private void DrawInstrumentVisuals()
    {
        DrawTrend();
    }

    /// <summary>The newest sample sits at the right edge, one 60-second window across.</summary>
    private static Point ToPoint(
        TrendSample sample,
        double width,
        double height,
        RealtimeTrendChartRange scale)
    {
        return new Point(
            MapToX(sample.SecondsAgo, width),
            scale.MapCenterToY(sample.CenterDba, height));
    }

    private static double MapToX(double secondsAgo, double width) =>
        width * (1d - (Math.Clamp(secondsAgo, 0d, TrendWindowSeconds) / TrendWindowSeconds));

    /// <summary>Counts the runs of consecutive samples above the threshold, oldest first.</summary>
    private static int CountThresholdSegments(IEnumerable<TrendSample> samples, double thresholdDba)
    {
        var count = 0;
        var above = false;
        foreach (var sample in samples.OrderByDescending(sample => sample.SecondsAgo))
        {
            var isAbove = sample.CenterDba > thresholdDba;
            if (isAbove && !above)
            {
                count++;
            }

            above = isAbove;
        }

        return count;
    }

    /// <summary>
    /// Turns a range tag into a statistics query: "today", the rolling presets "24h", "7d" and
    /// "30d", or "custom" for the filter's own local dates. Null when the range is incomplete or
    /// unknown. An inverted custom range is still returned so the caller can report it.
    /// </summary>
    private MonitoredHighNoiseRangeStatisticsQuery? ResolveStatisticsRefreshQuery(
        string? rangeTag,
        DateTimeOffset nowUtc,
        TimeZoneInfo localZone,
        DateOnly? startDateInclusive,
        DateOnly? endDateInclusive)
    {
        ArgumentNullException.ThrowIfNull(localZone);
        var observedAtUtc = nowUtc.ToUniversalTime();
        var today = DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(observedAtUtc, localZone).DateTime);
        switch (rangeTag)
        {
            case StatisticsTodayRangeTag:
                return new MonitoredHighNoiseRangeStatisticsQuery(today, 1, observedAtUtc, localZone.Id);
            case "24h":
                return CreateRollingQuery(MonitoredHighNoiseStatisticsRangeKind.Rolling24Hours, TimeSpan.FromHours(24));
            case "7d":
                return CreateRollingQuery(MonitoredHighNoiseStatisticsRangeKind.Rolling7Days, TimeSpan.FromDays(7));
            case "30d":
                return CreateRollingQuery(MonitoredHighNoiseStatisticsRangeKind.Rolling30Days, TimeSpan.FromDays(30));
            case StatisticsCustomRangeTag when startDateInclusive is { } first && endDateInclusive is { } last:
                return new MonitoredHighNoiseRangeStatisticsQuery(
                    first,
                    last.DayNumber - first.DayNumber + 1,
                    observedAtUtc,
                    localZone.Id);
            default:
                return null;
        }

        MonitoredHighNoiseRangeStatisticsQuery CreateRollingQuery(
            MonitoredHighNoiseStatisticsRangeKind kind,
            TimeSpan duration)
        {
            var startUtc = observedAtUtc - duration;
            var firstDate = DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(startUtc, localZone).DateTime);
            return new MonitoredHighNoiseRangeStatisticsQuery(
                firstDate,
                today.DayNumber - firstDate.DayNumber + 1,
                observedAtUtc,
                localZone.Id,
                kind,
                startUtc);
        }
    }

    /// <summary>The preset picker's tag; "custom" follows the filter's own dates.</summary>
    private string GetSelectedStatisticsRangeTag() =>
        StatisticsRangePicker.SelectedValue as string ?? StatisticsCustomRangeTag;

    /// <summary>The range picker and the refresh button both query the selected range again.</summary>
    private async void StatisticsRange_OnChanged(object sender, RoutedEventArgs e)
    {
        if (_isClosing)
        {
            return;
        }

        await RefreshStatisticsAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// Starts the statistics filter on the last seven local days when it has no dates yet. Without
    /// extended statistics only the rolling 24 hours may be read, so the picker starts there.
    /// </summary>
    private void EnsureInitialStatisticsDateRange()
    {
        StatisticsRangePicker.SelectedValue =
            _composition?.FeatureGate.Allows(ProductFeatures.ExtendedStatistics) == true
                ? StatisticsCustomRangeTag
                : "24h";
        var filter = _viewModel.StatisticsFilter;
        if (filter.StartDateInclusive.HasValue && filter.EndDateInclusive.HasValue)
        {
            return;
        }

        var today = DateOnly.FromDateTime(DateTime.Now);
        filter.StartDateInclusive = today.AddDays(1 - DefaultStatisticsDayCount);
        filter.EndDateInclusive = today;
    }

    /// <summary>
    /// In high-contrast mode the themed brushes are replaced by the system colours; otherwise the
    /// window's overrides are removed so the theme's own brushes apply again.
    /// </summary>
    private void ApplyAccessibilityTheme()
    {
        foreach (var key in LanlemexHighContrastOverrideKeys)
        {
            if (!SystemParameters.HighContrast)
            {
                Resources.Remove(key);
                continue;
            }

            Resources[key] = key switch
            {
                "TextMutedBrush" or "TextDisabledBrush" or "ChromeMutedForegroundBrush" => SystemColors.GrayTextBrush,
                _ when key.Contains("Foreground", StringComparison.Ordinal)
                    || key.StartsWith("Text", StringComparison.Ordinal)
                    || key.StartsWith("OnAccent", StringComparison.Ordinal)
                    || key.StartsWith("Line", StringComparison.Ordinal)
                    || key.Contains("Border", StringComparison.Ordinal) => SystemColors.WindowTextBrush,
                _ when key.StartsWith("Accent", StringComparison.Ordinal)
                    || key.StartsWith("Selection", StringComparison.Ordinal)
                    || key.Contains("Hover", StringComparison.Ordinal)
                    || key.Contains("Pressed", StringComparison.Ordinal)
                    || key.StartsWith("Danger", StringComparison.Ordinal)
                    || key.StartsWith("Warning", StringComparison.Ordinal)
                    || key.StartsWith("Success", StringComparison.Ordinal) => SystemColors.HighlightBrush,
                _ => SystemColors.WindowBrush
            };
        }
    }

    /// <summary>
    /// This window has no in-window support card, so the support link opens the support page.
    /// </summary>
    private void InitializeSupportCard()
    {
        _supportCardEnabled = false;
    }

    /// <summary>
    /// The membership design preview shows the signed-out capsules and never asks the bridge; the
    /// feature gate in preview grants nothing.
    /// </summary>
    private Task InitializeMembershipPreviewAsync()
    {
        if (!IsMembershipPreviewVisible || _isClosing || _membershipPreview is not null)
        {
            return Task.CompletedTask;
        }

        _membershipPreview = new MembershipPreviewRuntime();
        RenderLanlemexMembershipCapsules(false, null, false);
        return Task.CompletedTask;
    }

    private Task DisposeMembershipPreviewAsync()
    {
        _membershipPreview = null;
        return Task.CompletedTask;
    }
}
