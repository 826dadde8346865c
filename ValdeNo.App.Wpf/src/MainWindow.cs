/*
 * Runs automatic calibration after a capture configuration is published, and starts local product
 * initialization followed by microphone input. Calibration runs on the thread pool and posts its
 * outcome back to the dispatcher. There, a chain of staleness checks decides whether to only
 * report the saved profile or to replace the live capture configurations. These checks cover the
 * selection and attempt generations, the configuration intent version, device fingerprints and the
 * run state. Scheduling is serialized under a lock that records the newest scheduled generation
 * pair, and in-flight calibration tasks are kept in a set so they can be drained. Initialization
 * and microphone start are single-flight: a call made while one is running gets the same task.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using ValdeNo.Application.Storage;
using ValdeNo.App.Wpf.Membership;
using ValdeNo.App.Wpf.Services;
using ValdeNo.App.Wpf.SoundResponse;
using ValdeNo.Application.Events;
using ValdeNo.Application.Runtime.Monitoring;
using ValdeNo.Application.Statistics;
using ValdeNo.Core.Calibration;
using ValdeNo.Core.Monitoring;
using ValdeNo.Presentation.Models;
using ValdeNo.Presentation.ViewModels;

namespace ValdeNo.App.Wpf;

public partial class MainWindow : Window
{
    /// <summary>
    /// Latest published capture attempt and selection generations; IsCurrentCapturePublication
    /// reads both with Volatile.Read and compares them to a publication's values.
    /// </summary>
    private long _latestCaptureAttemptGeneration;
    private long _latestCaptureSelectionGeneration;
    /// <summary>
    /// Attempt half of the newest generation pair that has already had calibration scheduled; it is
    /// only read and written under _automaticCalibrationTaskGate.
    /// </summary>
    private long _lastAutomaticCalibrationScheduledAttemptGeneration;
    /// <summary>
    /// Counter captured when calibration is scheduled and compared again when it completes; any
    /// increment in between makes the completion keep the saved profile without applying it.
    /// </summary>
    private long _captureConfigurationIntentVersion;
    private const string CaptureEndpointSettingsFileName = "capture-endpoints.json";
    private const long MinimumHealthyCapturePromotionHeartbeats = 5;
    private MembershipPreviewRuntime? _membershipPreview;
    private bool _membershipOperationPending;
    private Task? _membershipCheckpointTask;
    private Task? _membershipUserActionTask;
    private Task? _membershipSignOutTask;
    private bool _membershipSessionTransitionPending;
    private bool _isWaitingForHighNoiseRecordStart;
    private const int RememberedSoundTypeLimit = 64;
    private int _todaySummaryRefreshing;
    private bool _redesignInitialized;
    private long _rememberedSoundTypesVersion;
    private long _rememberedSoundTypesWrittenVersion;
    private const double MonitoringCardsMinimumHeight = 184d;
    private bool _isFittingMonitoringPage;
    private long _retentionSettingsSaveRequestVersion;
    private bool _retentionSettingsSaveInProgress;
    private bool _retentionPolicyRefreshPending;
    private int _retentionSettingsSaveRetryAttempt;
    private const string RetentionSettingsSaveFailureMessage = "记录保存设置未能写入本机。请在“设置”页处理红色提示后重试。";
    private readonly StorageLocationStore _storageLocationStore;
    private readonly StorageDirectoryMigrationResult _startupStorageMigration;
    private const int SettingsNavigationIndex = 4;
    private const int MembershipNavigationIndex = 5;
    internal const string LinkOpenFailedText = "没能打开浏览器。请检查默认浏览器设置后再试。";
    private DispatcherTimer? _lanlemexToastTimer;
    private LanlemexSettingsWindow? _lanlemexSettingsWindow;
    private bool _lanlemexChromeInitialized;
    private bool _supportCardEnabled;
    private readonly bool _useDemoInput;
    private readonly MonitoringProductComposition? _composition;
    private readonly CaptureEndpointSettingsStore _captureEndpointSettingsStore;
    private readonly RealtimeMonitoringViewModel _viewModel;
    private readonly DispatcherTimer _recordingTimer;
    private readonly DispatcherTimer _visualRefreshTimer;
    private readonly DispatcherTimer _deviceSelfCheckTimer;
    private readonly DispatcherTimer _thresholdApplyTimer;
    private readonly DispatcherTimer _retentionSettingsSaveTimer;
    private readonly SoundResponseUiUpdateCoalescer _soundResponseUiUpdates;
    private readonly ReferenceCalibrationObservationBuffer _referenceCalibrationObservations;
    private readonly MonitoredHighNoiseEpisodeTracker _monitoredHighNoiseEpisodeTracker;
    private readonly MonitoredHighNoiseOccurrencePersistenceWorker _monitoredHighNoisePersistenceWorker;
    private readonly MonitoredLevelMinuteAccumulator _monitoredLevelMinuteAccumulator;
    private readonly CachedMonitoredLevelMinuteAggregateRepository _monitoredLevelStatisticsRepository;
    private readonly IMonitoredHighNoiseRangeStatisticsReader _monitoredHighNoiseRangeStatisticsReader;
    private readonly WindowsStartupRegistrationService _windowsStartupRegistration;
    private RealtimeAudioInputHostFleet? _audioInputHost;
    private RealtimeAudioInputHost? _soundResponseCaptureHost;
    private RealtimeAudioInputHostFleet? _soundResponseCaptureFleet;
    private DeferredSoundResponseSessionControl _soundResponseSessionControl;
    private DeferredSoundResponseManualTestRequest _soundResponseManualTestRequest;
    private DeferredSoundResponseCaptureProfileControl _soundResponseCaptureProfileControl;
    private SoundResponseProductRuntimeSessionBridge _soundResponseSessionBridge;
    private SoundResponseProductRuntimeBundle _soundResponseBundle;
    private SoundResponseMonitoringIsolationPortRelay _soundResponseIsolationRelay;
    private SoundResponseOutputDeviceConfiguration _soundResponseOutputConfiguration;
    private WpfSoundResponseOutputDeviceTestPlayer _soundResponseOutputDeviceTestPlayer;
    private MonitoringCaptureConfiguration? _latestCaptureConfiguration;
    private string? _runtimePrimaryRouteIdentity;
    private bool _runtimeRoutingSuspended;
    private bool _isHealthyCapturePrimaryPromotionPending;
    private string? _healthyCapturePromotionRouteIdentity;
    private long _healthyCapturePromotionHeartbeat;
    private bool _allowWindowClose;
    private bool _exitRequested;
    private bool _isDetectionConsumptionFaulted;
    private int _monitoredLevelPersistenceFaultReported;
    private long? _detectionOperationalFailureToken;
    private long? _microphoneOperationalFailureToken;
    private long? _controlOperationalFailureToken;
    private long? _soundResponseOperationalFailureToken;
    private bool _captureEndpointSettingsRestored;
    private bool _hasStorageAdmissionRefreshFault;
    private bool _isHiddenToTray;
    private bool _hasShownBackgroundTrayNotice;
    private bool _isClosing;
    private bool _isSavingHostPreferences;
    private bool _isAutoSavingRetentionSettings;
    private bool _thresholdAutomaticApplyReady;
    private bool _runtimeEventsSubscribed;
    private bool _visualRefreshPending;
    private MonitoringProductComposition? _runtimeBatchApplyComposition;
    private MonitoringRuntimeResult _latestPendingRuntimeBatchResult;
    private List<EventPersistenceResult>? _pendingRuntimeTerminalPersistences;
    private bool _runtimeBatchApplyScheduled;
    private int _soundResponseAdvancePending;
    private bool _hasSoundResponseMaintenanceFault;
    private long _statisticsRefreshVersion;
    private Task? _productInitializationTask;
    private Task? _microphoneStartTask;
    private Task? _outputDeviceRecoveryTask;
    private Task? _soundResponseInitializationTask;
    private Task? _captureDeviceInventoryWatchTask;
    private Task? _captureDeviceInventoryRefreshTask;
    private Task<bool>? _thresholdApplyTask;
    private CancellationTokenSource? _captureDeviceInventoryRefreshDebounce;
    private PeriodicStorageAdmissionRefreshScheduler _storageAdmissionRefreshScheduler;
    private SystemTrayController _systemTrayController;

    /// <summary>
    /// Invalidates any automatic calibration already in flight, because its completion sees a
    /// different intent version. Interlocked makes the increment safe from any thread.
    /// </summary>
    private void SupersedePendingAutomaticCalibrationConfiguration()
    {
        Interlocked.Increment(ref _captureConfigurationIntentVersion);
    }

    private void QueueAutomaticCalibrationAfterConfigurationPublication(
        CaptureConfigurationPublication publication,
        long selectionGeneration)
    {
        ArgumentNullException.ThrowIfNull(publication);

        // Nothing is scheduled while the window is closing or when there is no composition.
        if (_isClosing || _composition is not { } composition)
        {
            return;
        }

        // Publications that are not strictly newer than the last scheduled pair are dropped, so a
        // repeated publication starts calibration only once.
        if (!TryMarkAutomaticCalibrationGenerationScheduled(
                selectionGeneration,
                publication.AttemptGeneration))
        {
            return;
        }

        // Snapshot taken before the work starts; ApplyAutomaticCalibrationCompletionAsync compares
        // it with the counter's value at completion time.
        var scheduledConfigurationIntent =
            Volatile.Read(ref _captureConfigurationIntentVersion);
        // Results and any exception are stored in locals instead of being thrown, so the
        // dispatcher-side completion can report every case.
        var autoCalibrationTask = Task.Run(async () =>
        {
            CalibrationProfileChangeCommitResult? commit = null;
            MonitoringCaptureConfiguration? resolvedConfiguration = null;
            Exception? failure = null;
            try
            {
                commit = await composition
                    .TryAutoCalibrateCurrentDeviceAsync(
                        publication.Configuration.Device,
                        _startupLifetime.Token)
                    .ConfigureAwait(false);
                // Only a committed current profile produces a fresh configuration; otherwise
                // resolvedConfiguration stays null and the completion just reports the outcome.
                if (commit.HasCurrentProfile)
                {
                    resolvedConfiguration = composition.CreateCaptureConfiguration(
                        publication.Configuration.Device,
                        publication.Configuration.Rules.TriggerThresholdDecibelsA);
                }
            }
            catch (OperationCanceledException)
                when (_isClosing || _startupLifetime.IsCancellationRequested)
            {
                // Cancellation during shutdown ends silently. Cancellation at any other time falls
                // through to the general catch and is reported as a failure.
                return;
            }
            catch (Exception exception)
            {
                // If CreateCaptureConfiguration throws after a commit, both commit and failure are
                // set. The completion reports that as a saved profile whose configuration could
                // not be resolved.
                failure = exception;
            }

            // Skips posting to the dispatcher once shutdown has begun.
            if (_isClosing || _startupLifetime.IsCancellationRequested)
            {
                return;
            }

            try
            {
                // The completion reads and mutates view-model state, so it runs on the UI thread
                // at Background priority. An InvalidOperationException from a dispatcher that is
                // shutting down is swallowed only while closing.
                Dispatcher.BeginInvoke(
                    System.Windows.Threading.DispatcherPriority.Background,
                    () => _ = ApplyAutomaticCalibrationCompletionAsync(
                        publication,
                        selectionGeneration,
                        scheduledConfigurationIntent,
                        commit,
                        resolvedConfiguration,
                        failure));
            }
            catch (InvalidOperationException)
                when (_isClosing || _startupLifetime.IsCancellationRequested)
            {
            }
        });

        // Registered so DrainAutomaticCalibrationAsync can wait for it during shutdown.
        TrackAutomaticCalibrationTask(autoCalibrationTask);
    }

    private bool TryMarkAutomaticCalibrationGenerationScheduled(
        long selectionGeneration,
        long attemptGeneration)
    {
        // A negative selection generation is a caller error, so it throws instead of returning
        // false.
        if (selectionGeneration < 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(selectionGeneration),
                selectionGeneration,
                "收音设备选择 generation 不能为负数。");
        }

        // The comparison and the update share one lock, so two concurrent publications with the
        // same pair cannot both pass.
        lock (_automaticCalibrationTaskGate)
        {
            if (!IsNewerAutomaticCalibrationPublication(
                    _lastAutomaticCalibrationScheduledSelectionGeneration,
                    _lastAutomaticCalibrationScheduledAttemptGeneration,
                    selectionGeneration,
                    attemptGeneration))
            {
                return false;
            }

            _lastAutomaticCalibrationScheduledSelectionGeneration = selectionGeneration;
            _lastAutomaticCalibrationScheduledAttemptGeneration = attemptGeneration;
            return true;
        }
    }

    /// <summary>
    /// Lexicographic order: the selection generation decides first, and the attempt generation only
    /// breaks ties (&amp;&amp; binds tighter than ||). Example with scheduled (3, 7): candidate (4,
    /// 1) is newer, (3, 8) is newer, and (3, 7) and (2, 99) are not.
    /// </summary>
    internal static bool IsNewerAutomaticCalibrationPublication(
        long scheduledSelectionGeneration,
        long scheduledAttemptGeneration,
        long candidateSelectionGeneration,
        long candidateAttemptGeneration)
    {
        return candidateSelectionGeneration > scheduledSelectionGeneration ||
               candidateSelectionGeneration == scheduledSelectionGeneration &&
               candidateAttemptGeneration > scheduledAttemptGeneration;
    }

    private void TrackAutomaticCalibrationTask(Task task)
    {
        ArgumentNullException.ThrowIfNull(task);

        lock (_automaticCalibrationTaskGate)
        {
            _automaticCalibrationTasks.Add(task);
        }

        // The continuation removes the task from the set when it finishes so the set does not
        // grow. A static lambda with the window passed as state avoids a closure, and a task that
        // has already completed is removed immediately.
        _ = task.ContinueWith(
            static (completed, state) =>
            {
                var window = (MainWindow)state!;
                lock (window._automaticCalibrationTaskGate)
                {
                    window._automaticCalibrationTasks.Remove(completed);
                }
            },
            this,
            CancellationToken.None,
            TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);
    }

    /// <summary>
    /// Loops because new tasks may be tracked while it awaits. Each pass snapshots the set under
    /// the lock and waits for all of them, and it returns only when a snapshot is empty.
    /// </summary>
    private async Task DrainAutomaticCalibrationAsync()
    {
        while (true)
        {
            Task[] tasks;
            lock (_automaticCalibrationTaskGate)
            {
                // Prunes completed tasks whose removal continuation may not have run yet, so they
                // are not awaited again.
                _automaticCalibrationTasks.RemoveWhere(static task => task.IsCompleted);
                tasks = _automaticCalibrationTasks.ToArray();
            }

            if (tasks.Length == 0)
            {
                return;
            }

            try
            {
                await Task.WhenAll(tasks).ConfigureAwait(true);
            }
            catch (Exception exception)
            {
                // Failures are only logged so draining continues; Task.WhenAll throws only after
                // every task in the snapshot has finished.
                Debug.WriteLine(exception);
            }
        }
    }

    /// <summary>
    /// Runs on the dispatcher. The checks run in a fixed order: failure, missing commit, no
    /// profile, stale publication or intent, active recording, threshold not editable, unresolved
    /// configuration, fingerprint mismatch, unchanged configuration, missing host. Each exit
    /// reports a status and leaves the live configuration alone; only when all checks pass are the
    /// capture configurations replaced.
    /// </summary>
    private async Task ApplyAutomaticCalibrationCompletionAsync(
        CaptureConfigurationPublication sourcePublication,
        long sourceSelectionGeneration,
        long scheduledConfigurationIntent,
        CalibrationProfileChangeCommitResult? commit,
        MonitoringCaptureConfiguration? resolvedConfiguration,
        Exception? failure)
    {
        if (_isClosing)
        {
            return;
        }

        var settings = _viewModel.CalibrationSettings;
        if (failure is not null)
        {
            // A commit together with a failure means the profile was committed but resolving the
            // new configuration threw.
            if (commit is not null)
            {
                settings.ReportAutomaticCalibrationStatus(
                    DescribeAutomaticCalibrationOutcome(commit) +
                    $" 后续精确配置解析失败；{DescribeFailure("解析自动校准", failure)}。当前保持原有校准状态。");
            }
            else
            {
                settings.ReportAutomaticCalibrationStatus(
                    $"自动校准：未完成本机档案/审计操作；{DescribeFailure("自动校准", failure)}。当前保持原有校准状态。");
            }

            return;
        }

        if (commit is null)
        {
            settings.ReportAutomaticCalibrationStatus("自动校准：未返回可验证结果；当前保持原有校准状态。");
            return;
        }

        var outcome = DescribeAutomaticCalibrationOutcome(commit);
        if (!commit.HasCurrentProfile)
        {
            settings.ReportAutomaticCalibrationStatus(outcome);
            return;
        }

        // Stale if a newer attempt or selection was published, or if
        // SupersedePendingAutomaticCalibrationConfiguration was called after scheduling.
        if (
            !IsCurrentCapturePublication(
                sourcePublication,
                sourceSelectionGeneration) ||
            Volatile.Read(ref _captureConfigurationIntentVersion) !=
            scheduledConfigurationIntent)
        {
            settings.ReportAutomaticCalibrationStatus(
                outcome + " 输入尝试或更高优先级的配置意图已变化；档案仅保存/协调，未应用到当前配置。");
            return;
        }

        // A recording in progress keeps its configuration frozen, so only the profile outcome is
        // reported.
        if (_viewModel.RunState == MonitoringRunState.Recording)
        {
            settings.ReportAutomaticCalibrationStatus(
                outcome + " 当前高噪记录的配置已冻结；仅保存/协调档案，配置延后到空闲或暂停后再解析，绝不修改本次记录。");
            return;
        }

        if (!_viewModel.CanEditThreshold)
        {
            settings.ReportAutomaticCalibrationStatus(
                outcome + " 当前采集配置正在更新；档案已保留，未覆盖当前输入，稍后将由新的首 PCM 配置重新评估。");
            return;
        }

        if (resolvedConfiguration is null)
        {
            settings.ReportAutomaticCalibrationStatus(
                outcome + " 无法安全解析当前精确设备链的后续采集配置；当前保持原有校准状态。");
            return;
        }

        var currentConfiguration = _latestCaptureConfiguration;
        // The current device must match both the source publication's device and the resolved
        // configuration's device. Example: if the input switched devices after scheduling, the
        // first comparison fails.
        if (
            currentConfiguration is null ||
            currentConfiguration.Device.Fingerprint !=
            sourcePublication.Configuration.Device.Fingerprint ||
            resolvedConfiguration.Device.Fingerprint !=
            currentConfiguration.Device.Fingerprint)
        {
            settings.ReportAutomaticCalibrationStatus(
                outcome + " 当前设备处理链已变化；档案仅保留给原精确链，未应用到当前输入。");
            return;
        }

        // An unchanged configuration would only restart input for nothing, so replacement is
        // skipped.
        if (
            resolvedConfiguration ==
            currentConfiguration)
        {
            settings.ReportAutomaticCalibrationStatus(
                outcome + " 当前空闲/暂停配置已是该精确档案的结果，未重启输入。");
            return;
        }

        if (_audioInputHost is not { } inputHost || _composition is not { } composition)
        {
            settings.ReportAutomaticCalibrationStatus(
                outcome + " 当前输入主机不可用；档案已保存，配置将在下一次实际输入打开后重新解析。");
            return;
        }

        // The refreshing flag is cleared in finally only when no capture configuration error is
        // set, so an error leaves the view model in its refreshing state.
        _viewModel.SetCaptureConfigurationRefreshing(true);
        try
        {
            // Every lane gets a new configuration built from its own device and threshold, not
            // just the lane whose device was calibrated.
            await inputHost.ReplaceCaptureConfigurationsAsync(
                    laneConfiguration => composition.CreateCaptureConfiguration(
                        laneConfiguration.Device,
                        laneConfiguration.Rules.TriggerThresholdDecibelsA),
                    _startupLifetime.Token)
                .ConfigureAwait(true);
            settings.ReportAutomaticCalibrationStatus(
                outcome + " 已在空闲/暂停状态安全切换后续采集配置；任何已冻结的高噪记录均未改变。");
        }
        catch (OperationCanceledException)
            when (_isClosing || _startupLifetime.IsCancellationRequested)
        {
        }
        catch (Exception exception)
        {
            settings.ReportAutomaticCalibrationStatus(
                outcome +
                $" 档案未被回滚，但当前配置没有替换：{DescribeFailure("应用自动校准", exception)}。");
        }
        finally
        {
            if (!_viewModel.HasCaptureConfigurationError)
            {
                _viewModel.SetCaptureConfigurationRefreshing(false);
            }
        }
    }

    private bool IsCurrentCapturePublication(
        CaptureConfigurationPublication publication,
        long selectionGeneration)
    {
        // Returns false when no configuration has been published yet. It returns true only if the
        // device fingerprint matches and both latest generations equal those of the publication.
        return _latestCaptureConfiguration is { } current &&
               current.Device.Fingerprint == publication.Configuration.Device.Fingerprint &&
               Volatile.Read(ref _latestCaptureAttemptGeneration) ==
               publication.AttemptGeneration &&
               Volatile.Read(ref _latestCaptureSelectionGeneration) ==
               selectionGeneration;
    }

    private static string DescribeAutomaticCalibrationOutcome(
        CalibrationProfileChangeCommitResult commit)
    {
        ArgumentNullException.ThrowIfNull(commit);

        // Without a current profile, the save result's user-visible message is used when present,
        // and a fixed explanation otherwise.
        if (!commit.HasCurrentProfile)
        {
            return
                "自动校准：不合格或未保存。" +
                (commit.ProfileSave.UserVisibleMessage ??
                 "当前严格设备链不满足真实灵敏度与处理状态要求；不会伪造校准。");
        }

        // Any audit status not listed falls to the default arm, which reports that nothing new was
        // persisted.
        return commit.AuditStatus switch
        {
            CalibrationProfileAuditCommitStatus.Appended =>
                "自动校准：已写入当前精确设备链档案，CalibrationChanged 审计已追加。",
            CalibrationProfileAuditCommitStatus.AlreadyPresent =>
                "自动校准：已存在精确 Reference/Automatic 档案及其 CalibrationChanged 审计；未重复写入 JSON。",
            CalibrationProfileAuditCommitStatus.Reconciled =>
                "自动校准：已存在精确档案，已补写此前缺失的 CalibrationChanged 审计；未重复写入 JSON。",
            CalibrationProfileAuditCommitStatus.Failed =>
                "自动校准：精确档案已保存或已存在，但 CalibrationChanged 审计失败；下次自动尝试会先查操作键再重试，不会重复写 JSON。" +
                commit.AuditFailureText,
            _ => "自动校准：当前精确档案未发生新的持久化变更。"
        };
    }

    /// <summary>
    /// Single-flight: a running task is returned to every caller. Once that task has completed, the
    /// next call starts a fresh attempt, which is what makes retry possible.
    /// </summary>
    private Task InitializeProductAndMicrophoneAsync()
    {
        lock (_productInitializationTaskSync)
        {
            if (_productInitializationTask is { IsCompleted: false } current)
            {
                return current;
            }

            _productInitializationTask = InitializeProductAndMicrophoneCoreAsync();
            return _productInitializationTask;
        }
    }

    private async Task InitializeProductAndMicrophoneCoreAsync()
    {
        // Yields so this method hands a task back to InitializeProductAndMicrophoneAsync, and its
        // lock is released, before any real work runs.
        await Task.Yield();

        var composition = _composition;
        if (_useDemoInput || _isClosing || composition is null)
        {
            return;
        }

        bool acquired;
        try
        {
            // A zero timeout makes this a try-acquire: if the gate is already held, this call
            // returns at once without initializing.
            acquired = await _productInitializationGate.WaitAsync(
                    0,
                    _startupLifetime.Token)
                .ConfigureAwait(true);
        }
        catch (OperationCanceledException)
            when (_isClosing || _startupLifetime.IsCancellationRequested)
        {
            return;
        }

        if (!acquired)
        {
            return;
        }

        // While initialization runs, retry is hidden, the progress indicator is on, runtime
        // controls are disabled and any earlier operational failure is cleared.
        _viewModel.SetProductInitializationRetryState(
            isAvailable: false,
            isInProgress: true);
        _viewModel.SetRuntimeControlAvailability(
            false,
            "正在初始化本地高噪记录服务；完成前不会开始检测或保存音频。");
        _viewModel.ClearOperationalFailure();

        try
        {
            var events = await composition
                .InitializeAndLoadEventsAsync(_startupLifetime.Token)
                .ConfigureAwait(true);
            if (_isClosing)
            {
                return;
            }

            // A missing admission result is treated as a failure and reaches the general catch
            // below.
            var admission = composition.LastStorageAdmission ??
                throw new InvalidOperationException(
                    "本地存储初始化没有生成可验证的音频证据准入结果。");
            _viewModel.EvidenceStorage.ApplyAdmission(admission);

            await ConfigureSoundResponsePresentationAsync(
                    composition,
                    _startupLifetime.Token)
                .ConfigureAwait(true);
            _viewModel.LoadEvents(events);
            // History loading is not awaited, so it does not delay the remaining steps.
            _ = LoadListedEventHistoriesAsync();
            await RefreshStatisticsAsync().ConfigureAwait(true);
            // Loaded event IDs are acknowledged only after the events are in the view model and
            // the statistics have refreshed. Runtime events are subscribed after that.
            await AcknowledgeLoadedEventOutboxAsync(
                    composition,
                    events.Select(noiseEvent => noiseEvent.Id),
                    _startupLifetime.Token)
                .ConfigureAwait(true);
            SubscribeRuntimeEvents(composition);
            await ReconcilePendingConfigurationAuditsAsync(
                    composition,
                    _startupLifetime.Token)
                .ConfigureAwait(true);
            StartPeriodicStorageAdmissionRefreshScheduler(composition);
            RefreshEvidenceRetentionConsentRequirement(composition);
            _viewModel.SetProductInitializationRetryState(
                isAvailable: false,
                isInProgress: false);
        }
        catch (OperationCanceledException)
            when (_isClosing || _startupLifetime.IsCancellationRequested)
        {
            return;
        }
        catch (Exception exception)
        {
            // A failure during closing is not reported.
            if (_isClosing)
            {
                return;
            }

            var description = DescribeFailure("本地事件存储初始化或恢复", exception);
            // Clears storage admission and the selected evidence, disables runtime controls with
            // the failure description, and makes retry available again.
            _viewModel.EvidenceStorage.ClearAdmission();
            _viewModel.EvidenceStorage.ApplySelectedEvidence(null);
            _viewModel.SetRuntimeControlAvailability(false, description);
            _viewModel.ReportOperationalFailure(description);
            _viewModel.SetProductInitializationRetryState(
                isAvailable: true,
                isInProgress: false);
            return;
        }
        finally
        {
            // Runs on every path after the gate was acquired, including the early return while
            // closing inside the try.
            _productInitializationGate.Release();
        }

        // Microphone input starts only after a successful initialization; every return above skips
        // it.
        await StartMicrophoneInputAsync(composition).ConfigureAwait(true);
    }

    /// <summary>
    /// Uses the same single-flight pattern as InitializeProductAndMicrophoneAsync, so overlapping
    /// calls share one start attempt.
    /// </summary>
    private Task StartMicrophoneInputAsync(MonitoringProductComposition composition)
    {
        lock (_microphoneStartTaskSync)
        {
            if (_microphoneStartTask is { IsCompleted: false } current)
            {
                return current;
            }

            _microphoneStartTask = StartMicrophoneInputCoreAsync(composition);
            return _microphoneStartTask;
        }
    }
}
