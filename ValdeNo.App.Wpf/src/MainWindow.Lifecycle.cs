/*
 * Builds the main monitoring window and manages its lifetime: construction, loading, hiding to the
 * tray, ordered shutdown, and final teardown. The private constructor checks that demo,
 * startup-failure and normal product windows get a consistent set of storage and composition
 * arguments. It then builds the view model, creates the persistence helpers that depend on the
 * composition, and hooks up the timers and window events. On load, a normal product window
 * restores the saved threshold and initializes the product, microphone and membership preview
 * before starting the delayed update check. Closing is cancelled first so that an async cleanup
 * can stop the runtime, drain pending work and dispose resources in dependency order. The window
 * is then closed a second time through the dispatcher, and the Closed handler detaches events and
 * disposes the gates.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Shapes;
using System.Windows.Threading;
using ValdeNo.Adapters.Sqlite;
using ValdeNo.Application.Runtime.Monitoring;
using ValdeNo.Application.SoundResponse;
using ValdeNo.Application.SoundResponse.Runtime;
using ValdeNo.Application.Statistics;
using ValdeNo.Application.Storage;
using ValdeNo.App.Wpf.Membership;
using ValdeNo.App.Wpf.Services;
using ValdeNo.App.Wpf.SoundResponse;
using ValdeNo.Presentation.Models;
using ValdeNo.Presentation.ViewModels;
using ValdeNo.Core.Monitoring;
using ValdeNo.Core.SoundResponse;
using Microsoft.Win32;
using NAudio.CoreAudioApi;
using System.Windows.Controls;

namespace ValdeNo.App.Wpf
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Runs once after loading. It waits, asks the update checker, logs the status and
        /// integrity result, then acts on at most one outcome: a restart update, a background
        /// download, or a toast. Every exception is caught and logged here, so nothing escapes to
        /// the caller.
        /// </summary>
        private async Task RunAutoUpdateCheckAsync()
        {
            try
            {
                await Task.Delay(AutoUpdateDelay).ConfigureAwait(true);
                // The delay may outlast the window; checking _isClosing here stops the check from
                // starting during shutdown.
                if (_isClosing) return;
                var result = await LanlemexUpdateCheck.CheckAsync(
                    MembershipBridgeClient.Shared.BridgePath, "noise-monitor", DisplayVersion, InstallRoot).ConfigureAwait(true);
                LanlemexUiLog.Write("检查更新", "启动检查：" + result.Status +
                    "，文件核对：" + (result.Integrity ?? "-"));
                // The network check is awaited, so the window may have started closing meanwhile;
                // this second check avoids touching UI state during cleanup.
                if (_isClosing) return;
                LastAutoUpdateResult = result;
                // A restart update happens only when the updater actually started and the window
                // is not busy. If either condition fails, control falls through, so a busy window
                // can still start a background download below.
                if (result.WantsRestartUpdate && !IsBusyForUpdate &&
                    LanlemexUpdateCheck.StartUpdater(result, DisplayVersion, InstallRoot))
                {
                    // Setting _exitRequested makes MainWindow_OnClosing skip the keep-in-tray
                    // branch, so this Close really exits instead of hiding.
                    _exitRequested = true;
                    Close();
                    return;
                }
                if (result.WantsBackgroundDownload)
                    LanlemexUpdateCheck.StartUpdater(result, DisplayVersion, InstallRoot);
                // Toast precedence is: an auto-update message first, then the tampering warning,
                // then a plain update notice. Each earlier branch returns, so at most one toast is
                // shown.
                if (!string.IsNullOrEmpty(result.AutoUpdateMessage))
                {
                    ShowLanlemexToast(result.AutoUpdateMessage, true, 15);
                    return;
                }
                if (result.Tampered)
                {
                    ShowLanlemexToast(result.IntegrityMessage ??
                        "软件文件已损坏或被修改，请从官网重新下载安装。", true, 15);
                    return;
                }
                if (result.HasUpdate)
                    ShowLanlemexToast(result.Message + "，可以在“设置 → 关于”里下载。", false, 8);
            }
            catch (Exception exception)
            {
                LanlemexUiLog.Write("检查更新", "启动检查出错：" + exception.Message);
            }
        }

        /// <summary>
        /// A parameterless window has no composition, so it always opens in the startup-failure
        /// state with a fixed message.
        /// </summary>
        public MainWindow()
            : this(
                useDemoInput: false,
                composition: null,
                storageLocationStore: null,
                startupStorageMigration: null,
                allowWindowsStartupRegistration: false,
                startupFailure: "应用程序组合根尚未初始化，无法创建本地高噪记录服务。")
        {
        }

        /// <summary>
        /// A demo window passes no failure text. A non-demo window built this way has no
        /// composition and gets the same failure message as the parameterless constructor.
        /// </summary>
        public MainWindow(bool useDemoInput)
            : this(
                useDemoInput,
                composition: null,
                storageLocationStore: null,
                startupStorageMigration: null,
                allowWindowsStartupRegistration: false,
                startupFailure: useDemoInput
                    ? null
                    : "应用程序组合根尚未初始化，无法创建本地高噪记录服务。")
        {
        }

        /// <summary>
        /// This is the normal product path. Storage arguments are required and are checked against
        /// the composition in the private constructor.
        /// </summary>
        internal MainWindow(
            MonitoringProductComposition composition,
            StorageLocationStore storageLocationStore,
            StorageDirectoryMigrationResult startupStorageMigration,
            bool allowWindowsStartupRegistration = true)
            : this(
                useDemoInput: false,
                composition: composition,
                storageLocationStore: storageLocationStore,
                startupStorageMigration: startupStorageMigration,
                allowWindowsStartupRegistration: allowWindowsStartupRegistration,
                startupFailure: null)
        {
        }

        [SuppressMessage(
            "Reliability",
            "CA2000:Dispose objects before losing scope",
            Justification = "The window constructor transfers storage coordination to the window unless construction fails; MainWindow.Closed disposes it.")]
        [SuppressMessage(
            "Reliability",
            "CA2000:Dispose objects before losing scope",
            Justification = "Storage location control is a process-wide singleton that is intentionally not owned by a product window.")]
        internal static MainWindow CreateStartupFailure(Exception exception)
        {
            // A null exception is rejected before a window is built, so DescribeFailure always
            // receives a real exception.
            ArgumentNullException.ThrowIfNull(exception);
            return new MainWindow(
                useDemoInput: false,
                composition: null,
                storageLocationStore: null,
                startupStorageMigration: null,
                allowWindowsStartupRegistration: false,
                startupFailure: DescribeFailure("无法创建本地高噪记录服务", exception));
        }

        /// <summary>
        /// Starts at -1 as a value not yet recorded from any selection generation.
        /// </summary>
        private long _lastAutomaticCalibrationScheduledSelectionGeneration = -1;
        private readonly object _automaticCalibrationTaskGate = new();
        /// <summary>
        /// Calibration tasks still running. Access is guarded by _automaticCalibrationTaskGate, and
        /// DrainAutomaticCalibrationAsync waits on them during shutdown.
        /// </summary>
        private readonly HashSet<Task> _automaticCalibrationTasks = new();
        private readonly TodayHighNoiseSummary _todaySummary = new();
        /// <summary>
        /// A concurrent map from occurrence id to a sound type label. The queue below keeps the ids
        /// in the order they were added.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, string> _occurrenceSoundTypes = new();
        private readonly ConcurrentQueue<Guid> _occurrenceSoundTypeOrder = new();
        /// <summary>
        /// MinValue places the last refresh far in the past, so the first elapsed-time comparison
        /// treats the summary as stale.
        /// </summary>
        private DateTimeOffset _todaySummaryLastRefreshUtc = DateTimeOffset.MinValue;
        /// <summary>
        /// Kept as an int and initialized to 1, so the summary starts out marked for recomputation.
        /// </summary>
        private int _todaySummaryDirty = 1;
        /// <summary>
        /// Cancelled as one of the first closing cleanup steps and disposed in MainWindow_OnClosed.
        /// DrainProductInitializationAsync relies on its cancellation state to tell an expected
        /// cancellation from a real failure.
        /// </summary>
        private readonly CancellationTokenSource _startupLifetime = new();
        /// <summary>
        /// This SemaphoreSlim(1, 1) and the other two below allow one holder at a time while still
        /// permitting awaited waits, which a lock statement cannot. All three are disposed in
        /// MainWindow_OnClosed.
        /// </summary>
        private readonly SemaphoreSlim _productInitializationGate = new(1, 1);
        private readonly object _productInitializationTaskSync = new();
        private readonly object _microphoneStartTaskSync = new();
        private readonly object _outputDeviceRecoveryTaskSync = new();
        private readonly object _soundResponseInitializationTaskSync = new();
        private readonly object _captureDeviceInventoryWatchSync = new();
        private readonly object _thresholdApplyTaskSync = new();
        private readonly object _captureFleetStateGate = new();
        private readonly SemaphoreSlim _configurationAuditGate = new(1, 1);
        private readonly object _runtimeBatchApplyGate = new();
        private readonly DetectionFailurePresentationEpoch _detectionFailurePresentationEpoch = new();
        private readonly RealtimeTrendChartScale _realtimeTrendScale = new();
        private readonly SemaphoreSlim _monitoredLevelPersistenceGate = new(1, 1);
        private readonly object _monitoredLevelPendingGate = new();
        /// <summary>
        /// Keyed by minute timestamp, so a second snapshot for the same minute replaces the first
        /// rather than adding a duplicate entry. Guarded by _monitoredLevelPendingGate.
        /// </summary>
        private readonly Dictionary<DateTimeOffset, MonitoredLevelMinuteAggregateSnapshot> _pendingMonitoredLevelMinutes = new();
        /// <summary>
        /// Created once per window, so every sound-response input from this window shares one
        /// session id.
        /// </summary>
        private readonly MonitoringSessionId _soundResponseInputSessionId = MonitoringSessionId.New();
        /// <summary>
        /// The ordinal comparer makes route keys case-sensitive and culture-independent; for
        /// example, "A" and "a" are separate entries.
        /// </summary>
        private readonly Dictionary<string, CaptureConfigurationPublication> _captureConfigurationsByRoute =
            new(StringComparer.Ordinal);
        private long _healthyCapturePromotionSelectionGeneration = -1;
        /// <summary>
        /// The capture threshold starts at 72 dBA.
        /// </summary>
        private double _captureThresholdDba = 72d;

        [SuppressMessage(
            "Reliability",
            "CA2000:Dispose objects before losing scope",
            Justification = "A window that receives the startup composition owns it after construction succeeds and disposes it in MainWindow.Closed.")]
        [SuppressMessage(
            "Reliability",
            "CA2000:Dispose objects before losing scope",
            Justification = "The window receives the process-wide storage location singleton and intentionally does not own or dispose it.")]
        private MainWindow(
            bool useDemoInput,
            MonitoringProductComposition? composition,
            StorageLocationStore? storageLocationStore,
            StorageDirectoryMigrationResult? startupStorageMigration,
            bool allowWindowsStartupRegistration,
            string? startupFailure)
        {
            // A demo window must never see local storage control, so either storage argument is
            // rejected here.
            if (useDemoInput && (storageLocationStore is not null || startupStorageMigration is not null))
            {
                throw new ArgumentException("演示窗口不能接收或读取本机存储位置控制信息。", nameof(storageLocationStore));
            }

            // A product window needs both the storage store and the finished migration result.
            // Together with the next check, this means both are present exactly when a composition
            // is present.
            if (composition is not null && (storageLocationStore is null || startupStorageMigration is null))
            {
                throw new ArgumentException(
                    "正常产品窗口必须接收已完成的存储迁移结果及其位置控制存储。",
                    nameof(storageLocationStore));
            }

            if (composition is null && (storageLocationStore is not null || startupStorageMigration is not null))
            {
                throw new ArgumentException(
                    "未建立产品组合根时不能暴露本机存储位置控制信息。",
                    nameof(storageLocationStore));
            }

            // The null-forgiving operator is valid because the check above already threw when the
            // migration was null. The paths are compared ignoring case, so "C:\Data" and "c:\data"
            // match.
            if (composition is not null &&
                !string.Equals(
                    composition.DataDirectory,
                    startupStorageMigration!.ActiveDataDirectory,
                    StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException(
                    "产品组合根必须使用已完成迁移结果的活动数据目录。",
                    nameof(startupStorageMigration));
            }

            _useDemoInput = useDemoInput;
            _composition = composition;
            // Endpoint settings live in a file inside the composition's data directory. Windows
            // without a composition have no store.
            _captureEndpointSettingsStore = composition is null
                ? null
                : new CaptureEndpointSettingsStore(System.IO.Path.Combine(
                    composition.DataDirectory,
                    CaptureEndpointSettingsFileName));
            _storageLocationStore = storageLocationStore;
            _startupStorageMigration = startupStorageMigration;
            // With a composition, the observation buffer uses the composition clock, so
            // observations share the runtime's time source.
            _referenceCalibrationObservations = composition is null
                ? new ReferenceCalibrationObservationBuffer()
                : new ReferenceCalibrationObservationBuffer(composition.Clock);
            // Windows startup registration exists only for a product window whose caller allowed
            // it. Demo and failure windows always get null here.
            _windowsStartupRegistration = composition is not null && allowWindowsStartupRegistration
                ? WindowsStartupRegistrationService.ForLanlemex()
                : null;
            // Without a composition, the view model is built without the threshold and retention
            // stores.
            _viewModel = _composition is null
                ? new RealtimeMonitoringViewModel()
                : new RealtimeMonitoringViewModel(
                    _composition.UserThresholdSettingsStore,
                    _composition.RetentionSettingsStore);
            // These monitoring helpers are created only when a composition exists and stay null
            // otherwise. The statistics reader wraps the range service in the feature gate. Both
            // the occurrence worker and the cached minute repository sit on
            // composition.Repository, which is why the composition is disposed after them during
            // shutdown.
            if (_composition is not null)
            {
                _monitoredHighNoiseEpisodeTracker = new MonitoredHighNoiseEpisodeTracker(_composition.Clock);
                _monitoredLevelMinuteAccumulator = new MonitoredLevelMinuteAccumulator(_composition.Clock);
                _monitoredLevelStatisticsRepository =
                    new CachedMonitoredLevelMinuteAggregateRepository(_composition.Repository);
                _monitoredHighNoisePersistenceWorker = new MonitoredHighNoiseOccurrencePersistenceWorker(
                    _composition.Repository,
                    OnMonitoredHighNoiseOccurrencePersisted,
                    OnMonitoredHighNoiseOccurrencePersistenceFailed);
                _monitoredHighNoiseRangeStatisticsReader =
                    new FeatureGatedStatisticsReader(
                        new MonitoredHighNoiseRangeStatisticsService(
                            _composition.Repository,
                            _monitoredLevelStatisticsRepository),
                        _composition.FeatureGate);
            }
            // Demo and failure windows pass null here, because they have no evidence directory.
            _viewModel.EvidenceStorage.ConfigureEvidenceDirectory(_composition?.EvidenceDirectory);
            if (_composition is not null)
            {
                _viewModel.CalibrationSettings.ApplyProfileStoreLoadResult(
                    _composition.CalibrationProfileStoreLoadResult);
            }

            // InitializeComponent must run before the chrome setup, the coalescer and the storage
            // presentation, since those touch XAML-defined elements.
            InitializeComponent();
            InitializeLanlemexChrome();
            _soundResponseUiUpdates = new SoundResponseUiUpdateCoalescer(
                TryScheduleSoundResponseUiUpdate,
                ApplySoundResponseRuntimeStatusAsync,
                ApplySoundResponseDropDiagnosticAsync);
            // The startup failure text is passed on so that the storage area can reflect it; it is
            // null for normal and demo windows.
            InitializeStorageLocationPresentation(startupFailure);

            // Runtime control starts disabled in all three cases. Only the reason shown differs:
            // demo input, a missing composition, or local storage still initializing.
            if (_useDemoInput)
            {
                _viewModel.ApplySnapshot(RealtimeMonitoringViewModel.CreateDemoSnapshot());
                _viewModel.SetRuntimeControlAvailability(
                    false,
                    "演示输入不会启动检测、录音或本地持久化。");
            }
            else if (_composition is null)
            {
                // Falls back to a generic message when no failure text was provided, so the
                // failure banner is never blank.
                var message = string.IsNullOrWhiteSpace(startupFailure)
                    ? "应用程序组合根不可用，不能启动本地高噪记录。"
                    : startupFailure;
                _viewModel.SetRuntimeControlAvailability(false, message);
                _viewModel.ReportOperationalFailure(message);
            }
            else
            {
                _viewModel.SetRuntimeControlAvailability(
                    false,
                    "正在初始化本地事件存储；完成前不会开始检测或保存音频。");
            }

            // DataContext is set only after the view model is fully configured, so bindings read
            // the final initial state.
            DataContext = _viewModel;
            _viewModel.PropertyChanged += ViewModel_OnPropertyChanged;
            // Retention settings can be absent. The subscription is made only when they exist and
            // is removed the same way in MainWindow_OnClosed.
            if (_viewModel.RetentionSettings is { } retentionSettingsForSubscription)
            {
                retentionSettingsForSubscription.PropertyChanged += RetentionSettings_OnPropertyChanged;
            }

            // The recording timer ticks every second at Background priority. It is the only timer
            // started in MainWindow_OnLoaded.
            _recordingTimer = new DispatcherTimer(DispatcherPriority.Background)
            {
                Interval = TimeSpan.FromSeconds(1)
            };
            _recordingTimer.Tick += RecordingTimer_OnTick;
            // Render priority with a 100 ms interval gives about ten visual refreshes per second.
            _visualRefreshTimer = new DispatcherTimer(DispatcherPriority.Render)
            {
                Interval = TimeSpan.FromMilliseconds(100)
            };
            _visualRefreshTimer.Tick += VisualRefreshTimer_OnTick;
            _deviceSelfCheckTimer = new DispatcherTimer(DispatcherPriority.Background)
            {
                Interval = TimeSpan.FromMilliseconds(250)
            };

            _deviceSelfCheckTimer.Tick += DeviceSelfCheckTimer_OnTick;
            // Threshold edits pass through a 250 ms timer, and retention edits through a 350 ms
            // timer. Both timers are stopped early in closing cleanup, so no delayed apply or save
            // fires while shutting down.
            _thresholdApplyTimer = new DispatcherTimer(DispatcherPriority.Background)
            {
                Interval = TimeSpan.FromMilliseconds(250)
            };
            _thresholdApplyTimer.Tick += ThresholdApplyTimer_OnTick;
            _retentionSettingsSaveTimer = new DispatcherTimer(DispatcherPriority.Background)
            {
                Interval = TimeSpan.FromMilliseconds(350)
            };
            _retentionSettingsSaveTimer.Tick += RetentionSettingsSaveTimer_OnTick;
            Loaded += MainWindow_OnLoaded;
            SizeChanged += MainWindow_OnSizeChanged;
            StateChanged += MainWindow_OnStateChanged;
            IsVisibleChanged += MainWindow_OnIsVisibleChanged;
            Closing += MainWindow_OnClosing;
            Closed += MainWindow_OnClosed;
            // SystemParameters.StaticPropertyChanged and Application.SessionEnding are raised by
            // objects that outlive the window. MainWindow_OnClosed removes both handlers so the
            // window is not kept alive by them.
            SystemParameters.StaticPropertyChanged += SystemParameters_OnStaticPropertyChanged;
            if (System.Windows.Application.Current is not null)
            {
                System.Windows.Application.Current.SessionEnding += Application_OnSessionEnding;
            }

            // The published executable is not validated at construction time.
            SynchronizeWindowsStartupPreference(validatePublishedExecutable: false);
            SynchronizeSystemTrayPreference();
        }

        public RealtimeMonitoringViewModel ViewModel => _viewModel;
        public static bool IsMembershipPreviewEnabled => MembershipPreviewRuntime.IsRequested;
        /// <summary>
        /// The preview is visible only when it is requested and a composition exists, so demo and
        /// failure windows never show it.
        /// </summary>
        public bool IsMembershipPreviewVisible => _composition is not null && IsMembershipPreviewEnabled;

        /// <summary>
        /// The visual setup and the recording timer run for every window kind. Everything after the
        /// early returns applies only to a product window that is not closing.
        /// </summary>
        private async void MainWindow_OnLoaded(object sender, RoutedEventArgs e)
        {
            ApplyAccessibilityTheme();
            ApplyAdaptiveStatisticsTrendHeader(ActualWidth);
            DrawInstrumentVisuals();
            _recordingTimer.Start();
            EnsureInitialStatisticsDateRange();

            if (_useDemoInput || _isClosing)
            {
                return;
            }

            if (_composition is null)
            {
                return;
            }

            // The saved threshold confirmation is loaded before the automatic-apply flag is
            // raised, so the restored value is not treated as a fresh user edit.
            LoadSavedThresholdConfirmation(_composition);
            _thresholdAutomaticApplyReady = true;
            // Product initialization is awaited before the membership preview, and the update
            // check starts only after both have finished.
            await InitializeProductAndMicrophoneAsync().ConfigureAwait(true);
            await InitializeMembershipPreviewAsync().ConfigureAwait(true);

            // The returned task is not awaited. RunAutoUpdateCheckAsync catches and logs its own
            // exceptions.
            RunAutoUpdateCheckAsync();
        }

        /// <summary>
        /// Minimizing, restoring, hiding and showing all change whether live display updates are
        /// needed.
        /// </summary>
        private void MainWindow_OnStateChanged(object? sender, EventArgs e)
        {
            RefreshLiveMonitoringDisplayDemand();
        }

        private void MainWindow_OnIsVisibleChanged(
            object sender,
            DependencyPropertyChangedEventArgs e)
        {
            RefreshLiveMonitoringDisplayDemand();
        }

        /// <summary>
        /// Takes a snapshot of the initialization task under its lock, then awaits it outside the
        /// lock. A cancellation is swallowed only when the startup lifetime was cancelled, and any
        /// other exception only while closing. In every other case, the exception reaches the
        /// caller.
        /// </summary>
        private async Task DrainProductInitializationAsync()
        {
            Task? task;
            lock (_productInitializationTaskSync)
            {
                task = _productInitializationTask;
            }

            if (task is null)
            {
                return;
            }

            try
            {
                await task.ConfigureAwait(true);
            }
            catch (OperationCanceledException) when (_startupLifetime.IsCancellationRequested)
            {
            }
            catch (Exception) when (_isClosing)
            {
            }
        }

        /// <summary>
        /// Closing runs twice for a real exit. The first pass cancels the close and starts the
        /// async cleanup; the final step sets _allowWindowClose and closes again, and this early
        /// return lets that second pass through.
        /// </summary>
        private async void MainWindow_OnClosing(object? sender, System.ComponentModel.CancelEventArgs e)
        {
            if (_allowWindowClose)
            {
                return;
            }

            // When configured, keep monitoring alive instead of closing.
            if (!_exitRequested && ShouldContinueInSystemTray())
            {
                // Hiding to the tray must not close the window. If pending retention settings
                // cannot be saved, the window is shown again instead of being hidden.
                e.Cancel = true;
                if (!FlushPendingRetentionSettingsForExit())
                {
                    ShowAndActivateFromExternalRequest();
                    return;
                }

                // The tray preference is checked again after the retention flush, and the window
                // is hidden only if it still applies.
                if (ShouldContinueInSystemTray())
                {
                    ShowInTaskbar = false;
                    Hide();
                    _isHiddenToTray = true;
                    RefreshLiveMonitoringDisplayDemand();
                    UpdateSystemTrayStatus();
                    // The background-running notice appears only the first time the window is
                    // hidden during this window's lifetime.
                    if (!_hasShownBackgroundTrayNotice)
                    {
                        _systemTrayController?.ShowBackgroundRunningNotice();
                        _hasShownBackgroundTrayNotice = true;
                    }

                    return;
                }
            }

            // A real exit is also cancelled here, because the cleanup below is async; the window
            // closes later through ScheduleFinalWindowClose.
            e.Cancel = true;

            // A repeated close request during cleanup is ignored, which keeps a second cleanup
            // from starting.
            if (_isClosing)
            {
                return;
            }

            FlushPendingThresholdConfirmationForExit();
            // A failed retention flush aborts the exit. Clearing _exitRequested means a later
            // close follows the tray preference again.
            if (!FlushPendingRetentionSettingsForExit())
            {
                _exitRequested = false;
                ShowAndActivateFromExternalRequest();
                return;
            }
            // Set before cleanup starts, so the update check, the initialization drain and
            // re-entrant closes all see the shutdown.
            _isClosing = true;
            await ExecuteWindowClosingCleanupAsync(
                    async () =>
                    {
                        // The order matters. Timers and the startup lifetime stop first, then
                        // sound response, pending tasks, capture, the runtime, and the statistics
                        // flush. The occurrence worker and the composition are released last,
                        // because the earlier steps still use the composition's repository and
                        // evidence player.
                        RefreshLiveMonitoringDisplayDemand();
                        _thresholdApplyTimer.Stop();
                        _retentionSettingsSaveTimer.Stop();
                        _startupLifetime.Cancel();
                        // The field is read once into a local, so the pending-arm cancellation
                        // works on a stable reference.
                        var soundResponseSessionControl = _soundResponseSessionControl;
                        if (soundResponseSessionControl is not null)
                        {
                            await soundResponseSessionControl.CancelAndDrainPendingArmAsync();
                        }

                        await DrainSoundResponseInitializationAsync();
                        _soundResponseUiUpdates.Stop();
                        try
                        {
                            await StopAndDisposeSoundResponseRuntimeAsync(
                                SoundResponseStopReason.ApplicationShutdown,
                                "应用正在退出：已停止全部声音响应；下次启动仍默认关闭。");
                        }
                        catch (Exception exception)
                        {
                            _viewModel.ReportOperationalFailure(
                                DescribeFailure("关闭时停止声音响应", exception));
                        }

                        // The field is cleared before DisposeAsync, so nothing else reaches a
                        // player that is being disposed.
                        WpfSoundResponseOutputDeviceTestPlayer? soundResponseOutputDeviceTestPlayer =
                            _soundResponseOutputDeviceTestPlayer;
                        if (soundResponseOutputDeviceTestPlayer is not null)
                        {
                            _soundResponseOutputDeviceTestPlayer = null;
                            try
                            {
                                await soundResponseOutputDeviceTestPlayer.DisposeAsync()
                                    .ConfigureAwait(true);
                            }
                            catch (Exception exception)
                            {
                                _viewModel.ReportOperationalFailure(
                                    DescribeFailure("关闭时停止播放设备测试音", exception));
                            }
                        }

                        // The last response volume is saved before the output device configuration
                        // is disposed below.
                        if (_viewModel.SoundResponse is { } soundResponseDrain)
                        {
                            try
                            {
                                await soundResponseDrain
                                    .FlushPendingOutputConfigurationAsync(CancellationToken.None)
                                    .ConfigureAwait(true);
                            }
                            catch (Exception exception)
                            {
                                _viewModel.ReportOperationalFailure(
                                    DescribeFailure("关闭时保存最后的响应音量", exception));
                            }
                        }

                        SoundResponseOutputDeviceConfiguration? soundResponseOutputConfiguration =
                            _soundResponseOutputConfiguration;
                        if (soundResponseOutputConfiguration is not null)
                        {
                            _soundResponseOutputConfiguration = null;
                            try
                            {
                                await soundResponseOutputConfiguration.DisposeAsync().ConfigureAwait(true);
                            }
                            catch (Exception exception)
                            {
                                _viewModel.ReportOperationalFailure(
                                    DescribeFailure("关闭时释放播放设备配置", exception));
                            }
                        }

                        await DrainThresholdApplyAsync();
                        await DrainProductInitializationAsync();
                        await DrainMicrophoneStartAsync();
                        await DrainCaptureDeviceInventoryWatcherAsync();
                        await DrainOutputDeviceRecoveryAsync();
                        // The host and the composition are captured into locals, and
                        // _audioInputHost is cleared before the awaits that follow. Later steps
                        // use the captured host, and other code sees no host during shutdown.
                        RealtimeAudioInputHostFleet? audioInputHost = _audioInputHost;
                        MonitoringProductComposition? composition = _composition;
                        _audioInputHost = null;
                        await DrainAutomaticCalibrationAsync();
                        try
                        {
                            await StopPeriodicStorageAdmissionRefreshSchedulerAsync();
                        }
                        catch (Exception ex)
                        {
                            ReportWindowClosingFailure("关闭时停止存储状态刷新", ex);
                        }

                        try
                        {
                            await DrainConfigurationAuditReconciliationAsync();
                        }
                        catch (Exception ex)
                        {
                            ReportWindowClosingFailure("关闭时完成设置审计", ex);
                        }

                        // These steps run before runtime events are unsubscribed, so the
                        // self-check is cancelled while its handlers are still attached.
                        _deviceSelfCheckTimer.Stop();
                        _viewModel.DeviceSetup.CancelSelfCheck();
                        UnsubscribeRuntimeEvents();
                        // Evidence playback is stopped and then disposed. A cancellation while
                        // stopping is treated as an ordinary stop.
                        if (composition is not null)
                        {
                            try
                            {
                                await composition.EvidencePlayer.StopAsync();
                            }
                            catch (OperationCanceledException)
                            {
                            }
                            catch (Exception ex)
                            {
                                _viewModel.ReportOperationalFailure(
                                    DescribeFailure("关闭时停止证据回听", ex));
                            }

                            try
                            {
                                await composition.EvidencePlayer.DisposeAsync();
                            }
                            catch (Exception ex)
                            {
                                _viewModel.ReportOperationalFailure(
                                    DescribeFailure("关闭时释放证据回听", ex));
                            }
                        }

                        await DisposeMembershipPreviewAsync().ConfigureAwait(true);
                        // The runtime is stopped only if it initialized and is not already
                        // stopped. The stop result's terminal events are then applied to the view
                        // model.
                        if (composition is not null &&
                            composition.IsInitialized &&
                            composition.Runtime.State is not MonitoringRuntimeState.Stopped)
                        {
                            try
                            {
                                MonitoringRuntimeResult stopResult = await composition.StopAsync(
                                    CancellationToken.None);
                                ApplyTerminalEventPersistences(stopResult);
                                _viewModel.ClearHomeActivityDeclaration();
                            }
                            catch (Exception exception)
                            {
                                _viewModel.ReportOperationalFailure(
                                    DescribeFailure("关闭时停止高噪记录", exception));
                            }
                        }

                        // Audio capture is disposed after the runtime has stopped.
                        if (audioInputHost is not null)
                        {
                            try
                            {
                                await audioInputHost.DisposeAsync();
                            }
                            catch (Exception exception)
                            {
                                _viewModel.ReportOperationalFailure(
                                    DescribeFailure("关闭时停止音频采集", exception));
                            }
                        }

                        try
                        {
                            // Runs after capture has stopped, with includeCurrentMinute set, so
                            // the partial current minute is also written. A failure is reported
                            // and does not block the rest of the shutdown.
                            await PersistPendingMonitoredLevelMinutesAsync(
                                    force: false,
                                    includeCurrentMinute: true,
                                    CancellationToken.None,
                                    requireRetentionCleanupSuccess: true)
                                .ConfigureAwait(true);
                        }
                        catch (Exception exception)
                        {
                            _viewModel.ReportOperationalFailure(
                                DescribeFailure("关闭时保存普通监测统计", exception));
                        }

                        // Disposing the worker lets its pending occurrence writes finish before
                        // the composition and repository are disposed below.
                        MonitoredHighNoiseOccurrencePersistenceWorker? monitoredHighNoisePersistenceWorker =
                            _monitoredHighNoisePersistenceWorker;
                        if (monitoredHighNoisePersistenceWorker is not null)
                        {
                            try
                            {
                                await monitoredHighNoisePersistenceWorker.DisposeAsync().ConfigureAwait(true);
                            }
                            catch (Exception exception)
                            {
                                _viewModel.ReportOperationalFailure(
                                    DescribeFailure("关闭时保存监测高噪次数", exception));
                            }
                        }

                        // The composition is disposed last of the resources here, because the
                        // occurrence worker and the cached statistics repository were built on its
                        // repository.
                        if (composition is not null)
                        {
                            try
                            {
                                await composition.DisposeAsync();
                            }
                            catch (Exception exception)
                            {
                                _viewModel.ReportOperationalFailure(
                                    DescribeFailure("关闭时排空本地事件存储", exception));
                            }
                        }
                    },
                    exception => ReportWindowClosingFailure("关闭时释放运行资源", exception),
                    () =>
                    {
                        // The second Close is allowed only after cleanup has ended, whether it
                        // succeeded or failed.
                        _allowWindowClose = true;
                        ScheduleFinalWindowClose(Dispatcher, Close);
                    })
                .ConfigureAwait(true);
        }

        /// <summary>
        /// Reporting itself can throw while the view model is shutting down, so such exceptions are
        /// dropped to keep the close from being blocked.
        /// </summary>
        private void ReportWindowClosingFailure(string operation, Exception exception)
        {
            try
            {
                _viewModel.ReportOperationalFailure(DescribeFailure(operation, exception));
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Runs the cleanup delegate and passes any exception it throws to reportFailure, whose own
        /// exceptions are swallowed. finalClose runs in the finally block, so the window closes
        /// even when cleanup or reporting fails.
        /// </summary>
        internal static async Task ExecuteWindowClosingCleanupAsync(
            Func<Task> cleanup,
            Action<Exception> reportFailure,
            Action finalClose)
        {
            ArgumentNullException.ThrowIfNull(cleanup);
            ArgumentNullException.ThrowIfNull(reportFailure);
            ArgumentNullException.ThrowIfNull(finalClose);

            try
            {
                await cleanup().ConfigureAwait(true);
            }
            catch (Exception exception)
            {
                try
                {
                    reportFailure(exception);
                }
                catch (Exception)
                {
                }
            }
            finally
            {
                finalClose();
            }
        }

        /// <summary>
        /// Nothing is scheduled if the dispatcher is shutting down or has shut down. Otherwise the
        /// close is queued at ApplicationIdle priority, so it runs after the pending dispatcher
        /// work.
        /// </summary>
        internal static void ScheduleFinalWindowClose(Dispatcher dispatcher, Action close)
        {
            ArgumentNullException.ThrowIfNull(dispatcher);
            ArgumentNullException.ThrowIfNull(close);
            if (dispatcher.HasShutdownStarted || dispatcher.HasShutdownFinished)
            {
                return;
            }

            dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, close);
        }

        /// <summary>
        /// Runs after the final close. It stops every timer and detaches the handlers from the view
        /// model, settings, tray and static events. It then disposes the semaphores and the startup
        /// lifetime, which the cleanup no longer needs.
        /// </summary>
        private void MainWindow_OnClosed(object? sender, EventArgs e)
        {
            _recordingTimer.Stop();
            _recordingTimer.Tick -= RecordingTimer_OnTick;
            _visualRefreshTimer.Stop();
            _visualRefreshTimer.Tick -= VisualRefreshTimer_OnTick;
            _deviceSelfCheckTimer.Stop();
            _deviceSelfCheckTimer.Tick -= DeviceSelfCheckTimer_OnTick;
            _thresholdApplyTimer.Stop();
            _thresholdApplyTimer.Tick -= ThresholdApplyTimer_OnTick;
            _retentionSettingsSaveTimer.Stop();
            _retentionSettingsSaveTimer.Tick -= RetentionSettingsSaveTimer_OnTick;
            _viewModel.PropertyChanged -= ViewModel_OnPropertyChanged;
            if (_viewModel.RetentionSettings is { } retentionSettings)
            {
                retentionSettings.PropertyChanged -= RetentionSettings_OnPropertyChanged;
            }

            if (_viewModel.SoundResponse is { } soundResponse)
            {
                soundResponse.PropertyChanged -= SoundResponse_OnPropertyChanged;
            }

            _systemTrayController?.Dispose();
            _systemTrayController = null;
            _productInitializationGate.Dispose();
            _configurationAuditGate.Dispose();
            _monitoredLevelPersistenceGate.Dispose();
            _startupLifetime.Dispose();
            SizeChanged -= MainWindow_OnSizeChanged;
            // The Closing handler is removed here as well, so no further close attempt can
            // re-enter it.
            Closing -= MainWindow_OnClosing;
            SystemParameters.StaticPropertyChanged -= SystemParameters_OnStaticPropertyChanged;
            if (System.Windows.Application.Current is not null)
            {
                System.Windows.Application.Current.SessionEnding -= Application_OnSessionEnding;
            }
        }
    }
}
