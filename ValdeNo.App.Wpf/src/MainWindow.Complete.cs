/*
 * Manages the window's storage-location panel, background storage and audit work, the statistics
 * query and the realtime trend chart. A migration to a new folder runs in this order: validate the
 * target, confirm it, make sure retention settings are saved, record the request, then schedule a
 * relaunch and close the window. The other storage buttons open, retry or cancel a pending
 * migration, and every result is shown by rebuilding StorageLocationState with a status line.
 * Configuration audits run one at a time behind a semaphore, and periodic storage admission
 * results are applied on the UI thread only while their scheduler is still the current one.
 * Statistics loads carry a version number so that stale results are dropped, and the trend chart
 * is rebuilt from frozen geometries whenever its canvas is redrawn.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Forms;
using ValdeNo.Application.Statistics;
using ValdeNo.App.Wpf.Presentation;
using ValdeNo.App.Wpf.Services;
using ValdeNo.Application.Storage;
using ValdeNo.Presentation.ViewModels;
using ValdeNo.Presentation.Models;
using ValdeNo.Presentation.Statistics;
using HANDLE = global::System.IntPtr;
using HWND = global::System.IntPtr;
using HMENU = global::System.IntPtr;
using HICON = global::System.IntPtr;
using HGDIOBJ = global::System.IntPtr;
using DWORD = global::System.UInt32;
using UINT = global::System.UInt32;
using WPARAM = global::System.UIntPtr;
using LPARAM = global::System.IntPtr;
using LRESULT = global::System.IntPtr;
using WORD = global::System.UInt16;
using ATOM = global::System.UInt16;
using LPVOID = global::System.IntPtr;
using HBITMAP = global::System.IntPtr;
using HKEY = global::System.UIntPtr;
using REGSAM = global::System.UInt32;
using LSTATUS = global::System.Int32;

namespace ValdeNo.App.Wpf
{
    public partial class MainWindow
    {
        /// <summary>
        /// Backed by a dependency property so bindings see each new state object; the private
        /// setter means only this window replaces it, and every update is a whole new state rather
        /// than an edit.
        /// </summary>
        public StorageLocationPresentationState StorageLocationState
        {
            get => (StorageLocationPresentationState)GetValue(StorageLocationStateProperty);
            private set => SetValue(StorageLocationStateProperty, value);
        }

        internal StorageLocationStore? StorageLocationStore => _storageLocationStore;

        internal StorageDirectoryMigrationResult? StartupStorageMigrationResult => _startupStorageMigration;

        /// <summary>
        /// With either the store or the startup migration result missing, the panel shows an
        /// unavailable state with no directory. Demo input gets its own message; otherwise the
        /// startup failure is shown, or a generic text when that is null. Only when both services
        /// exist does it build the normal state.
        /// </summary>
        private void InitializeStorageLocationPresentation(string? startupFailure)
        {
            if (_storageLocationStore is null || _startupStorageMigration is null)
            {
                var message = _useDemoInput
                    ? "演示模式不会读取、创建或迁移本机存储目录。"
                    : startupFailure ?? "本机存储服务未建立，不能读取或迁移存储目录。";
                StorageLocationState = StorageLocationPresentationState.CreateUnavailable(
                    message,
                    null);
                return;
            }

            RefreshStorageLocationPresentation(null);
        }

        /// <summary>
        /// Rebuilds the panel state from the store's current record and the startup migration
        /// result, with an optional status line on top. It returns without change when the services
        /// are missing, so an unavailable message stays in place. If loading fails, the panel turns
        /// unavailable but keeps the startup's active directory.
        /// </summary>
        private void RefreshStorageLocationPresentation(string? requestStatusText)
        {
            var store = _storageLocationStore;
            var startup = _startupStorageMigration;
            if (store is null || startup is null)
            {
                return;
            }

            try
            {
                StorageLocationState = StorageLocationPresentationState.FromStartup(
                    store.Load(),
                    startup,
                    requestStatusText);
            }
            catch (Exception exception)
            {
                StorageLocationState = StorageLocationPresentationState.CreateUnavailable(
                    "无法刷新本机存储位置状态：" + DescribeFailureDetail(exception),
                    startup.ActiveDataDirectory);
            }
        }

        /// <summary>
        /// Each early return before RequestMigration leaves the store untouched. Because the
        /// handler is async void, every failure from that point on is caught and shown as a status
        /// line instead of escaping.
        /// </summary>
        private async void ChooseStorageLocationButton_OnClick(object sender, RoutedEventArgs e)
        {
            var store = _storageLocationStore;
            var state = StorageLocationState;
            // The state must allow a new request. The closing check stops a second dialog from
            // opening while the window shuts down.
            if (_isClosing || store is null || !state.CanRequestMigration)
            {
                return;
            }

            using var dialog = new FolderBrowserDialog
            {
                Description = "选择一个空文件夹",
                UseDescriptionForTitle = true,
                ShowNewFolderButton = true
            };
            // Starts browsing near the current data folder when that folder or its parent still
            // exists.
            ConfigureStorageLocationDialogInitialDirectory(dialog, state.ActiveDataDirectory);

            // Cancelling the dialog, or getting a blank path back, ends the handler silently with
            // no status change.
            if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK
                || string.IsNullOrWhiteSpace(dialog.SelectedPath))
            {
                return;
            }

            string validatedTarget;
            try
            {
                // The validated path returned here, not the raw selection, is used for the prompt
                // and the request. A rejected folder is reported and nothing is recorded.
                validatedTarget = store.ValidateMigrationTarget(
                    dialog.SelectedPath,
                    state.ActiveDataDirectory);
            }
            catch (Exception exception)
            {
                RefreshStorageLocationPresentation(
                    "所选目录不能作为新存储位置：" + DescribeFailureDetail(exception));
                return;
            }

            if (LanlemexMessageBox.Show(
                this,
                $"把数据移到 {validatedTarget}？{Environment.NewLine}软件会自动重新打开。",
                "更换保存位置",
                "是",
                "否",
                secondaryIsDefault: false) != LanlemexMessageBoxChoice.Primary)
            {
                return;
            }

            // ConfigureAwait(true) keeps the rest on the UI thread, which the state property and
            // dialogs need. If settings cannot be saved, no migration is requested.
            if (!await EnsureRetentionSettingsSavedForStorageRestartAsync().ConfigureAwait(true))
            {
                RefreshStorageLocationPresentation(
                    "记录保存设置尚未安全写入，本次未开始迁移。软件会自动续存，完成后可直接重试。");
                return;
            }

            try
            {
                // The request is recorded before any restart is attempted, so the relaunched
                // process can find it.
                store.RequestMigration(
                    validatedTarget,
                    state.ActiveDataDirectory);
                RefreshStorageLocationPresentation(
                    "正在安全排空当前写入；软件将自动重新打开并完成迁移。");
                // The recovery callback cancels the recorded request if the relaunch later fails.
                // It swallows its own exceptions so a failed cancel cannot escape from inside the
                // restart path.
                if (!TryBeginAutomaticStorageRestart(() =>
                {
                    try
                    {
                        store.CancelPendingMigration(state.ActiveDataDirectory);
                    }
                    catch
                    {
                    }
                }, out var restartFailure))
                {
                    // Scheduling failed right away, so the request is withdrawn at once. If this
                    // cancel throws, the outer catch reports it.
                    store.CancelPendingMigration(state.ActiveDataDirectory);
                    RefreshStorageLocationPresentation(
                        restartFailure ?? "无法自动重新打开软件；存储位置仍保持不变。");
                }
            }
            catch (Exception exception)
            {
                RefreshStorageLocationPresentation(
                    "未记录目录迁移请求：" + DescribeFailureDetail(exception));
            }
        }

        /// <summary>
        /// Resolves the active folder to a full path, checks that it exists, and then starts
        /// Explorer on it. A missing folder, a start failure and a null process all end up as the
        /// same kind of status message.
        /// </summary>
        private void OpenStorageLocationButton_OnClick(object sender, RoutedEventArgs e)
        {
            var state = StorageLocationState;
            if (_isClosing || !state.CanOpenActiveDataDirectory)
            {
                return;
            }

            try
            {
                var directory = Path.GetFullPath(state.ActiveDataDirectory);
                if (!Directory.Exists(directory))
                {
                    throw new DirectoryNotFoundException("当前存储目录不存在：" + directory);
                }

                // Disposing the Process object releases only this handle; the Explorer window that
                // was started stays open.
                using var process = Process.Start(CreateStorageLocationOpenStartInfo(directory));
                if (process is null)
                {
                    throw new InvalidOperationException(
                        "Windows 未返回可跟踪的文件资源管理器进程。");
                }
            }
            catch (Exception exception)
            {
                RefreshStorageLocationPresentation(
                    "无法打开当前存储位置：" + DescribeFailureDetail(exception));
            }
        }

        /// <summary>
        /// A retry records nothing new. It saves the settings and relaunches, and it passes no
        /// recovery callback, so a failed relaunch leaves the pending request as it was.
        /// </summary>
        private async void RetryPendingStorageMigrationButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (_isClosing || !StorageLocationState.CanRetryMigration)
            {
                return;
            }

            if (!await EnsureRetentionSettingsSavedForStorageRestartAsync().ConfigureAwait(true))
            {
                RefreshStorageLocationPresentation(
                    "记录保存设置尚未安全写入；软件会自动续存，然后可重试迁移。");
                return;
            }

            RefreshStorageLocationPresentation("正在重试安全迁移；软件将自动重新打开。");
            if (!TryBeginAutomaticStorageRestart(null, out var restartFailure))
            {
                RefreshStorageLocationPresentation(
                    restartFailure ?? "无法自动重新打开软件；当前存储目录保持不变。");
            }
        }

        /// <summary>
        /// After a confirmation, the cancel is handed to the command service along with the current
        /// state. Its user-visible message, success or not, becomes the status line.
        /// </summary>
        private void CancelPendingStorageMigrationButton_OnClick(object sender, RoutedEventArgs e)
        {
            var store = _storageLocationStore;
            var state = StorageLocationState;
            if (_isClosing || store is null || !state.CanCancelPendingMigration)
            {
                return;
            }

            if (LanlemexMessageBox.Show(
                    this,
                    "取消更换保存位置？",
                    "取消更换",
                    "是",
                    "否",
                    secondaryIsDefault: false)
                != LanlemexMessageBoxChoice.Primary)
            {
                return;
            }

            try
            {
                var commandService = new StorageLocationMigrationCommandService(store);
                var result = commandService.CancelPendingMigration(state);
                RefreshStorageLocationPresentation(result.UserVisibleMessage);
            }
            catch (Exception exception)
            {
                RefreshStorageLocationPresentation(
                    "无法取消迁移：" + DescribeFailureDetail(exception));
            }
        }

        /// <summary>
        /// Returns false with a reason when the app is not the App type or the relaunch cannot be
        /// scheduled; the failure text may be null, and callers then supply their own. Only after
        /// scheduling succeeds does the window close.
        /// </summary>
        private bool TryBeginAutomaticStorageRestart(
            Action? recoverLaunchFailure,
            out string? failure)
        {
            if (System.Windows.Application.Current is not App app)
            {
                failure = "当前应用宿主不支持自动重新打开；存储位置未更改。";
                return false;
            }

            if (!app.TryScheduleRestartAfterShutdown(
                recoverLaunchFailure,
                out failure))
            {
                return false;
            }

            // The flag is set before Close so the closing path sees that a real exit was asked
            // for.
            _exitRequested = true;
            Close();
            return true;
        }

        /// <summary>
        /// Picks the dialog's start folder: the active directory if it exists, otherwise its parent
        /// if that exists, otherwise the dialog's own default. For example, if the active folder
        /// was deleted but its parent remains, browsing starts in the parent.
        /// </summary>
        private static void ConfigureStorageLocationDialogInitialDirectory(
            FolderBrowserDialog dialog,
            string activeDataDirectory)
        {
            ArgumentNullException.ThrowIfNull(dialog);
            if (Directory.Exists(activeDataDirectory))
            {
                dialog.InitialDirectory = activeDataDirectory;
                return;
            }

            var parent = Path.GetDirectoryName(activeDataDirectory);
            if (!string.IsNullOrWhiteSpace(parent) && Directory.Exists(parent))
            {
                dialog.InitialDirectory = parent;
            }
        }

        /// <summary>
        /// Starts explorer.exe from the Windows directory with shell execution off, passing the
        /// folder through ArgumentList so spaces need no manual quoting. A blank windowsDirectory
        /// means the system Windows folder is used. It throws on a blank data directory, and also
        /// when that folder path comes back empty.
        /// </summary>
        internal static ProcessStartInfo CreateStorageLocationOpenStartInfo(
            string activeDataDirectory,
            string? windowsDirectory = null)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(activeDataDirectory);

            var directory = Path.GetFullPath(activeDataDirectory);
            var windows = string.IsNullOrWhiteSpace(windowsDirectory)
                ? Environment.GetFolderPath(Environment.SpecialFolder.Windows)
                : Path.GetFullPath(windowsDirectory);
            if (string.IsNullOrWhiteSpace(windows))
            {
                throw new InvalidOperationException("无法确定 Windows 系统目录。");
            }

            return new ProcessStartInfo(
                Path.Combine(windows, "explorer.exe"))
            {
                UseShellExecute = false,
                WorkingDirectory = directory,
                ArgumentList = { directory }
            };
        }

        /// <summary>
        /// The gate lets only one reconciliation run at a time. The threshold audit always finishes
        /// before the retention audit, and both results are reported together. If WaitAsync is
        /// cancelled it throws before the try, so the gate is never released without being
        /// acquired.
        /// </summary>
        private async Task ReconcilePendingConfigurationAuditsAsync(
            MonitoringProductComposition composition,
            CancellationToken cancellationToken)
        {
            ArgumentNullException.ThrowIfNull(composition);

            await _configurationAuditGate.WaitAsync(cancellationToken).ConfigureAwait(true);
            try
            {
                var coordinator = new ConfigurationChangeAuditCoordinator(composition.Repository);
                var thresholdCompletion = await coordinator.CompleteThresholdAuditAsync(
                    composition.UserThresholdSettingsStore,
                    cancellationToken).ConfigureAwait(true);
                var retentionCompletion = await coordinator.CompleteRetentionAuditAsync(
                    composition.RetentionSettingsStore,
                    cancellationToken).ConfigureAwait(true);
                ReportConfigurationAuditCompletions(thresholdCompletion, retentionCompletion);
            }
            finally
            {
                _configurationAuditGate.Release();
            }
        }

        /// <summary>
        /// Calling this again while a scheduler exists, or while closing, does nothing. Handlers
        /// are attached and the field is set before Start, so even the first result passes the
        /// current-scheduler check.
        /// </summary>
        private void StartPeriodicStorageAdmissionRefreshScheduler(MonitoringProductComposition composition)
        {
            ArgumentNullException.ThrowIfNull(composition);

            if (_isClosing || _storageAdmissionRefreshScheduler is not null)
            {
                return;
            }

            var scheduler = new PeriodicStorageAdmissionRefreshScheduler(composition);
            scheduler.RefreshSucceeded += StorageAdmissionRefreshScheduler_OnRefreshSucceeded;
            scheduler.RefreshFailed += StorageAdmissionRefreshScheduler_OnRefreshFailed;
            _storageAdmissionRefreshScheduler = scheduler;
            scheduler.Start();
        }

        /// <summary>
        /// The field is cleared first so that any event already in flight fails the reference check
        /// and is ignored. Disposal sits in finally so it still happens if StopAsync throws.
        /// </summary>
        private async Task StopPeriodicStorageAdmissionRefreshSchedulerAsync()
        {
            var scheduler = _storageAdmissionRefreshScheduler;
            if (scheduler is null)
            {
                return;
            }

            _storageAdmissionRefreshScheduler = null;
            scheduler.RefreshSucceeded -= StorageAdmissionRefreshScheduler_OnRefreshSucceeded;
            scheduler.RefreshFailed -= StorageAdmissionRefreshScheduler_OnRefreshFailed;
            try
            {
                await scheduler.StopAsync().ConfigureAwait(true);
            }
            finally
            {
                await scheduler.DisposeAsync().ConfigureAwait(true);
            }
        }

        /// <summary>
        /// Runs a final reconciliation with no cancellation, so it waits for any audit already
        /// holding the gate. It does nothing when no composition exists.
        /// </summary>
        private async Task DrainConfigurationAuditReconciliationAsync()
        {
            var composition = _composition;
            if (composition is null)
            {
                return;
            }

            await ReconcilePendingConfigurationAuditsAsync(
                composition,
                CancellationToken.None).ConfigureAwait(true);
        }

        /// <summary>
        /// Events may arrive off the UI thread. The scheduler identity is checked here and again
        /// inside the queued action, because the scheduler can be stopped or replaced between the
        /// two checks.
        /// </summary>
        private void StorageAdmissionRefreshScheduler_OnRefreshSucceeded(
            object? sender,
            StorageAdmissionRefreshSucceededEventArgs e)
        {
            ArgumentNullException.ThrowIfNull(e);

            if (sender is not PeriodicStorageAdmissionRefreshScheduler scheduler
                || !ReferenceEquals(_storageAdmissionRefreshScheduler, scheduler))
            {
                return;
            }

            QueueUiAction(() =>
            {
                if (_isClosing || !ReferenceEquals(_storageAdmissionRefreshScheduler, scheduler))
                {
                    return;
                }

                // A success clears the fault flag before the new admission and tray status are
                // applied.
                _hasStorageAdmissionRefreshFault = false;
                ApplyStorageAdmission(e.Admission);
                _viewModel.EvidenceStorage.ReportPeriodicAdmissionRefreshSucceeded();
                UpdateSystemTrayStatus();
            });
        }
        /// <summary>
        /// The version is bumped on every call, including calls that fail validation, so any load
        /// still running from an earlier call is dropped when it finishes.
        /// </summary>
        private async Task RefreshStatisticsAsync()
        {
            // 366 covers a full leap year; a range one day longer is rejected.
            const int maximumStatisticsDayCount = 366;

            var refreshVersion = Interlocked.Increment(ref _statisticsRefreshVersion);
            var composition = _composition;
            var statisticsReader = _monitoredHighNoiseRangeStatisticsReader;
            if (_isClosing || composition is not { IsInitialized: true } || statisticsReader is null)
            {
                return;
            }

            // ToUniversalTime keeps the clock value in UTC even if the clock returns a local or
            // unspecified kind.
            var now = composition.Clock.UtcNow.ToUniversalTime();
            // Clearing the cache makes TimeZoneInfo.Local reflect any time zone change made while
            // the app runs.
            TimeZoneInfo.ClearCachedData();
            var localZone = TimeZoneInfo.Local;
            var query = ResolveStatisticsRefreshQuery(
                GetSelectedStatisticsRangeTag(),
                now,
                localZone,
                _viewModel.StatisticsFilter.StartDateInclusive,
                _viewModel.StatisticsFilter.EndDateInclusive);
            var firstDate = query?.FirstDate;
            var lastDate = query?.LastDate;
            // The resolved dates, or nulls, are written back before validation so the filter
            // controls show what was actually queried.
            _viewModel.StatisticsFilter.StartDateInclusive = firstDate;
            _viewModel.StatisticsFilter.EndDateInclusive = lastDate;
            if (query is null || !firstDate.HasValue || !lastDate.HasValue)
            {
                _viewModel.ReportStatisticsFilterValidationFailure("请选择完整的统计开始和结束日期。");
                return;
            }

            if (lastDate.Value < firstDate.Value)
            {
                _viewModel.ReportStatisticsFilterValidationFailure("统计日期范围无效：结束日期不能早于开始日期。");
                return;
            }

            if (query.DayCount > maximumStatisticsDayCount)
            {
                _viewModel.ReportStatisticsFilterValidationFailure(
                    $"单次最多统计 {maximumStatisticsDayCount} 天，请缩小日期范围。");
                return;
            }

            _viewModel.BeginStatisticsLoad();

            try
            {
                var cancellationToken = _startupLifetime.Token;
                // The read and the view model construction run on the thread pool; only applying
                // the result returns to the UI thread.
                var statisticsViewModel = await Task.Run(async () =>
                    {
                        var result = await statisticsReader
                            .GetRangeStatisticsAsync(query, cancellationToken)
                            .ConfigureAwait(false);
                        return new MonitoredHighNoiseStatisticsViewModel(result);
                    }, cancellationToken)
                    .ConfigureAwait(true);

                // A newer refresh or window closing makes this result obsolete, so it is
                // discarded.
                if (_isClosing
                    || refreshVersion != Volatile.Read(ref _statisticsRefreshVersion))
                {
                    return;
                }

                _viewModel.ApplyMonitoredStatistics(statisticsViewModel);
            }
            catch (OperationCanceledException) when (_isClosing || _startupLifetime.IsCancellationRequested)
            {
            }
            catch
            {
                // Cancellation during shutdown is swallowed by the filter before this block. Other
                // failures are shown only when this load is still the latest one.
                if (!_isClosing
                    && refreshVersion == Volatile.Read(ref _statisticsRefreshVersion))
                {
                    _viewModel.ReportStatisticsLoadFailure();
                }
            }
        }
        /// <summary>
        /// Below 760 pixels wide, the date summary moves under the title, spans both columns and is
        /// right-aligned with a top gap. From 760 up, it sits beside the title in column 1,
        /// bottom-aligned with an 18-pixel left gap. For example, at 700 the layout is stacked.
        /// </summary>
        private void ApplyAdaptiveStatisticsTrendHeader(double windowWidth)
        {
            if (windowWidth < 760)
            {
                Grid.SetRow(StatisticsTrendTitlePanel, 0);
                Grid.SetColumn(StatisticsTrendTitlePanel, 0);
                Grid.SetColumnSpan(StatisticsTrendTitlePanel, 2);
                Grid.SetRow(StatisticsTrendDateSummary, 1);
                Grid.SetColumn(StatisticsTrendDateSummary, 0);
                Grid.SetColumnSpan(StatisticsTrendDateSummary, 2);
                StatisticsTrendDateSummary.Margin = new Thickness(0, 6, 0, 0);
                StatisticsTrendDateSummary.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
                StatisticsTrendDateSummary.VerticalAlignment = System.Windows.VerticalAlignment.Top;
                return;
            }

            Grid.SetRow(StatisticsTrendTitlePanel, 0);
            Grid.SetColumn(StatisticsTrendTitlePanel, 0);
            Grid.SetColumnSpan(StatisticsTrendTitlePanel, 1);
            Grid.SetRow(StatisticsTrendDateSummary, 0);
            Grid.SetColumn(StatisticsTrendDateSummary, 1);
            Grid.SetColumnSpan(StatisticsTrendDateSummary, 1);
            StatisticsTrendDateSummary.Margin = new Thickness(18, 0, 0, 0);
            StatisticsTrendDateSummary.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            StatisticsTrendDateSummary.VerticalAlignment = System.Windows.VerticalAlignment.Bottom;
        }

        private void TrendCanvas_OnSizeChanged(object sender, SizeChangedEventArgs e)
        {
            DrawTrend();
        }

        private void TrendCanvas_OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            TrendCanvas.Focus();
        }

        /// <summary>
        /// Does nothing before the canvas has a size. The threshold's y position comes from the
        /// height alone, so the threshold line stays fixed while the scale updated from the samples
        /// sets the span shown around it.
        /// </summary>
        private void DrawTrend()
        {
            var width = TrendCanvas.ActualWidth;
            var height = TrendCanvas.ActualHeight;
            if (width <= 0 || height <= 0)
            {
                return;
            }

            var scale = _realtimeTrendScale.Update(
                _viewModel.TrendSamples,
                _viewModel.ThresholdDba);
            TrendScaleText.Text = $"纵轴 阈值 ±{scale.HalfSpanDba:0.#} dBA";
            var thresholdY = RealtimeTrendChartRange.MapThresholdToY(height);
            TrendThresholdLine.X1 = 0;
            TrendThresholdLine.X2 = width;
            TrendThresholdLine.Y1 = thresholdY;
            TrendThresholdLine.Y2 = thresholdY;

            TrendEmptyText.Text = _viewModel.TrendEmptyText;
            TrendEmptyText.Visibility = _viewModel.HasValidInput
                ? Visibility.Collapsed
                : Visibility.Visible;
            // Centers the empty-state text; the Math.Max clamp keeps it from getting a negative
            // offset on a small canvas.
            Canvas.SetLeft(TrendEmptyText, Math.Max(0, (width - TrendEmptyText.Width) / 2));
            Canvas.SetTop(TrendEmptyText, Math.Max(0, (height - TrendEmptyText.ActualHeight) / 2));

            // Without valid input, every geometry and the peak text are cleared, so no earlier
            // chart stays visible.
            if (!_viewModel.HasValidInput)
            {
                AutomationProperties.SetHelpText(
                    TrendCanvas,
                    string.IsNullOrWhiteSpace(_viewModel.TrendEmptyText)
                        ? "最近 60 秒暂无有效声音输入。"
                        : _viewModel.TrendEmptyText);
                TrendLine.Data = null;
                TrendArea.Data = null;
                TrendOverThresholdLine.Data = null;
                TrendPeakValueRun.Text = "—";
                RecordingSegments.Data = null;
                return;
            }

            // Non-finite readings are left out of the accessible summary, the minimum, maximum,
            // peak and count of segments over the threshold.
            var chartSamples = _viewModel.TrendSamples
                .Where(sample => double.IsFinite(sample.CenterDba))
                .ToArray();
            if (chartSamples.Length == 0)
            {
                AutomationProperties.SetHelpText(
                    TrendCanvas,
                    "最近 60 秒暂无可读取的趋势采样。");
            }
            else
            {
                var minimum = chartSamples.Min(sample => sample.CenterDba);
                var maximum = chartSamples.Max(sample => sample.CenterDba);
                var overThresholdSegments = CountThresholdSegments(
                    chartSamples,
                    _viewModel.ThresholdDba);
                AutomationProperties.SetHelpText(
                    TrendCanvas,
                    $"最近 60 秒范围 {minimum:0.#} 至 {maximum:0.#} dBA；" +
                    $"峰值 {maximum:0.#} dBA；设定值 {_viewModel.ThresholdDba:0.#} dBA；" +
                    $"越过设定值 {overThresholdSegments} 段。");
            }

            TrendLine.Data = BuildTrendLine(_viewModel.TrendSamples, width, height, scale);
            // Points are ordered oldest first, the same order BuildTrendLine uses, so the area
            // fill and the over-threshold line follow the trend line.
            var trendPoints = _viewModel.TrendSamples
                .Where(sample => double.IsFinite(sample.CenterDba))
                .OrderByDescending(sample => sample.SecondsAgo)
                .Select(sample => ToPoint(sample, width, height, scale))
                .ToArray();
            TrendArea.Data = BuildTrendArea(trendPoints, height);
            TrendOverThresholdLine.Data = BuildOverThresholdLine(trendPoints, thresholdY);
            // The peak is rounded to a whole dBA with invariant formatting, so the output is the
            // same under any culture.
            TrendPeakValueRun.Text = chartSamples.Length == 0
                ? "—"
                : chartSamples.Max(sample => sample.CenterDba)
                    .ToString("0", CultureInfo.InvariantCulture);
            RecordingSegments.Data = BuildRecordingSegments(
                _viewModel.TrendSamples,
                width,
                height);
        }

        /// <summary>
        /// Returns null when no sample is finite. Otherwise it draws one open, unfilled, stroked
        /// polyline from the oldest sample to the newest. For example, samples 60, 30 and 0 seconds
        /// ago start at the 60-second point and draw lines to the other two. Freezing makes the
        /// geometry read-only and cheaper to render.
        /// </summary>
        private static StreamGeometry? BuildTrendLine(
            IReadOnlyList<TrendSample> samples,
            double width,
            double height,
            RealtimeTrendChartRange scale)
        {
            var ordered = samples
                .Where(sample => double.IsFinite(sample.CenterDba))
                .OrderByDescending(sample => sample.SecondsAgo)
                .ToArray();
            if (ordered.Length == 0)
            {
                return null;
            }

            var geometry = new StreamGeometry();
            using (var context = geometry.Open())
            {
                context.BeginFigure(ToPoint(ordered[0], width, height, scale), false, false);
                foreach (var sample in ordered.Skip(1))
                {
                    context.LineTo(ToPoint(sample, width, height, scale), true, false);
                }
            }

            geometry.Freeze();
            return geometry;
        }
    }
}
