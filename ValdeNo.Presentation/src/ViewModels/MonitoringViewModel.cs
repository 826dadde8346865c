/*
 * Backs the monitoring screen. It turns MonitoringSnapshot values and confirmed runtime signals
 * into display text, enablement flags and commands for the live sound level, input health, sound
 * classification, threshold editing and high-noise recording control. State lives in private
 * fields that only the public methods and setters write. Every property is computed from those
 * fields when read, so after each write the code raises PropertyChanged for one of three name
 * lists and re-queries the relay commands. A threshold moves from a text draft, through
 * validation, TryPrepareThresholdApplication and TryCommitPreparedThreshold, to a confirmed value;
 * starting a session freezes that value until pause or stop. Each operational failure carries a
 * token, so a late clear cannot remove a newer error.
 */
using System.ComponentModel;
using System.Globalization;
using System.Windows.Input;
using ValdeNo.Core.Monitoring;
using ValdeNo.Presentation.Statistics;
using ValdeNo.Presentation.Models;
using ValdeNo.Presentation.Settings;

namespace ValdeNo.Presentation.ViewModels;

public class MonitoringViewModel : ObservableObject
{
    /// <summary>
    /// Matched as an ordinal substring of OperationalErrorText. Any operational failure message
    /// that contains this text enables CanOpenMicrophonePrivacySettings, even when InputState is
    /// not PermissionDenied.
    /// </summary>
    public const string MicrophonePermissionMarker = "麦克风权限";
    /// <summary>
    /// A classifier result below this confidence is shown as the unknown-sound label instead of the
    /// suspected type. For example, 0.19 is hidden and 0.20 is shown; see
    /// HasReliableClassification.
    /// </summary>
    private const double MinimumClassificationDisplayConfidence = 0.20d;
    /// <summary>
    /// Half the width of the band shown around an uncalibrated reading. A current level of 68 dBA
    /// gives an estimated range of 63 to 73 dBA. The demo snapshot uses the same width for its
    /// sample bounds.
    /// </summary>
    private const double UncalibratedRangeHalfWidth = 5d;
    /// <summary>
    /// One shared empty list, used whenever no valid trend exists, so TrendSamples is never null.
    /// </summary>
    private static readonly IReadOnlyList<TrendSample> EmptyTrend = Array.Empty<TrendSample>();
    private readonly IUserThresholdSettingsStore? _userThresholdSettingsStore;
    private readonly string _measurementUnit = "dBA";
    private string _deviceName = "未选择录音设备";
    private AudioInputState _inputState;
    private CalibrationDisplayState _calibrationState;
    private MonitoringRunState _runState;
    private double? _currentDba;
    /// <summary>
    /// The threshold has four layers. _thresholdDba is the working value shown in ThresholdText,
    /// and it follows a valid draft. _confirmedThresholdDba is set only by a successful commit,
    /// load or restore, and any edit that changes the value clears it. _lastPersistedThresholdDba
    /// records the value last saved or loaded. _frozenSessionThresholdDba copies the confirmed
    /// value only while RunState is Monitoring.
    /// </summary>
    private double _thresholdDba = 72d;
    private double? _confirmedThresholdDba;
    private double? _lastPersistedThresholdDba;
    private double? _frozenSessionThresholdDba;
    /// <summary>
    /// The draft starts as 72 formatted by FormatThresholdDraft, which gives "72". The first
    /// applied snapshot overwrites both the draft and _thresholdDba.
    /// </summary>
    private string _thresholdDraftText = FormatThresholdDraft(72d);
    private string? _thresholdInputErrorText;
    private string? _thresholdSettingsErrorText;
    private string? _captureConfigurationErrorText;
    private bool _isCaptureConfigurationRefreshing;
    /// <summary>
    /// Set by the first ApplySnapshot, so later snapshots cannot overwrite a threshold the user has
    /// since edited or confirmed.
    /// </summary>
    private bool _hasAppliedInitialSnapshot;
    private string? _suspectedSoundType;
    private double? _classificationConfidence;
    private SoundClassificationAvailability _classificationAvailability;
    private bool _isRecording;
    private TimeSpan _recordingElapsed;
    private string _deviceConnectionText;
    private string _inputQualityText;
    private int? _batteryPercent;
    private bool _isDemoInput;
    /// <summary>
    /// _isHomeActivityMode is the user's toggle. _isHomeActivityLatched is set only by
    /// LatchHomeActivityDeclaration. A non-null _homeActivityStatusText overrides the computed
    /// HomeActivityStatusText.
    /// </summary>
    private bool _isHomeActivityMode;
    private bool _isHomeActivityLatched;
    private string? _homeActivityStatusText;
    private bool _isStatisticsLoading;
    /// <summary>
    /// Becomes true only in ApplyMonitoredStatistics, which keeps the empty-state message hidden
    /// until a load has actually finished.
    /// </summary>
    private bool _hasCompletedStatisticsLoad;
    private string? _statisticsErrorText;
    private IReadOnlyList<TrendSample> _trendSamples = EmptyTrend;
    private int _selectedNavigationIndex;
    /// <summary>
    /// Runtime control starts out available; SetRuntimeControlAvailability turns it off and stores
    /// a reason.
    /// </summary>
    private bool _isRuntimeControlAvailable = true;
    private string? _runtimeUnavailableReason;
    private bool _isControlOperationPending;
    private string? _operationalErrorText;
    /// <summary>
    /// _nextOperationalFailureToken only increases and hands out 1, 2, 3 and so on.
    /// _operationalFailureToken holds the token of the error now shown, or 0 once the error is
    /// cleared.
    /// </summary>
    private long _nextOperationalFailureToken;
    private long _operationalFailureToken;
    private bool _isEvidenceRetentionConsentRequired;
    private bool _isHighNoiseRecoveryRecommended;
    private bool _isProductInitializationRetryAvailable;
    private bool _isProductInitializationRetryInProgress;
    /// <summary>
    /// NotifyDisplayStateChanged raises these names after a snapshot or run-state change. A
    /// computed property missing from a list keeps a stale value in bindings, so each new derived
    /// property must be added to every list whose fields it reads.
    /// </summary>
    private static IReadOnlyList<string> DisplayPropertyNames { get; } =
    [
        nameof(DeviceName), nameof(InputState), nameof(CalibrationState), nameof(RunState), nameof(HasValidInput),
        nameof(CurrentDba), nameof(CurrentDbaText), nameof(DbaUnitText), nameof(InputReasonText), nameof(InvalidInputMessage),
        nameof(MonitoringStatusText), nameof(HasMonitoringStatus), nameof(CanOpenMicrophonePrivacySettings), nameof(CanRetryMicrophoneConnection), nameof(CanOpenCaptureDeviceSetup), nameof(LiveInputStatusText),
        nameof(DeviceStatusText), nameof(DeviceStatusSymbol), nameof(DeviceDetailsText), nameof(InputQualityText), nameof(BatteryText), nameof(IsDemoInput), nameof(InputProvenanceText),
        nameof(ShowEstimatedRange), nameof(IsCalibrated), nameof(CalibrationStatusText), nameof(CalibrationSymbol), nameof(EstimatedLowerDba), nameof(EstimatedUpperDba), nameof(EstimatedRangeText),
        nameof(ThresholdDba), nameof(ThresholdText), nameof(ClassificationAvailability), nameof(ClassificationAvailabilityText), nameof(SoundTypeText), nameof(SoundTypeSymbol), nameof(SoundConfidenceText), nameof(SoundClassificationSummary),
        nameof(TrendSamples), nameof(TrendEmptyText), nameof(PeakText), nameof(IsRecording), nameof(IsRuntimeRecordingActive), nameof(RecordingElapsed), nameof(RecordingTimerText), nameof(RecordingStatusText), nameof(HighNoiseRecordingStatusText),
        nameof(IsHomeActivityDeclarationAvailable), nameof(HomeActivityText), nameof(HomeActivityNoticeText), nameof(HomeActivityStatusText),
        nameof(CanStart), nameof(CanPause), nameof(CanStop), nameof(IsHighNoiseRecordOpen), nameof(HighNoiseRecordToggleText), nameof(CanToggleHighNoiseRecord), nameof(HighNoiseRecordToggleDisabledReason), nameof(HighNoiseRecordToggleHelpText), nameof(ShowStartAction), nameof(ShowPauseAction), nameof(ShowStopAction), nameof(StartActionText), nameof(StartDisabledReason), nameof(PauseDisabledReason), nameof(StopDisabledReason), nameof(ActionHintText)
    ];

    /// <summary>
    /// NotifyControlStateChanged raises these names when runtime availability, a pending operation
    /// or an operational error changes.
    /// </summary>
    private static IReadOnlyList<string> ControlStatePropertyNames { get; } =
    [
        nameof(IsRuntimeControlAvailable), nameof(RuntimeUnavailableReason), nameof(IsControlOperationPending), nameof(HasOperationalError), nameof(OperationalErrorText),
        nameof(MonitoringStatusText), nameof(HasMonitoringStatus), nameof(CanOpenMicrophonePrivacySettings),
        nameof(IsHomeActivityDeclarationAvailable), nameof(HomeActivityText), nameof(HomeActivityStatusText),
        nameof(CanEditThreshold), nameof(CanConfirmThreshold), nameof(ThresholdConfirmationStatusText), nameof(CanStart), nameof(CanPause), nameof(CanStop), nameof(IsHighNoiseRecordOpen), nameof(HighNoiseRecordToggleText), nameof(CanToggleHighNoiseRecord), nameof(HighNoiseRecordToggleDisabledReason), nameof(HighNoiseRecordToggleHelpText), nameof(ShowStartAction), nameof(ShowPauseAction), nameof(ShowStopAction), nameof(HighNoiseRecordingStatusText), nameof(StartActionText), nameof(StartDisabledReason), nameof(PauseDisabledReason), nameof(StopDisabledReason), nameof(ActionHintText)
    ];

    /// <summary>
    /// NotifyThresholdStateChanged raises these names. The list includes CanStart and the toggle
    /// reasons because they read the confirmation and capture-configuration fields.
    /// </summary>
    private static IReadOnlyList<string> ThresholdPropertyNames { get; } =
    [
        nameof(ThresholdDba), nameof(ThresholdDraftText), nameof(IsThresholdConfirmed), nameof(ConfirmedThresholdDba), nameof(FrozenSessionThresholdDba), nameof(CanEditThreshold), nameof(CanConfirmThreshold),
        nameof(IsCaptureConfigurationRefreshing), nameof(HasCaptureConfigurationError), nameof(CaptureConfigurationErrorText),
        nameof(HasThresholdInputError), nameof(ThresholdInputErrorText), nameof(HasThresholdSettingsError), nameof(ThresholdSettingsErrorText), nameof(HasThresholdEditorError), nameof(ThresholdEditorErrorText), nameof(MonitoringStatusText), nameof(HasMonitoringStatus), nameof(ThresholdConfirmationStatusText), nameof(ThresholdSafetyNoticeText), nameof(ThresholdText), nameof(CanStart), nameof(StartDisabledReason), nameof(CanToggleHighNoiseRecord), nameof(HighNoiseRecordToggleDisabledReason), nameof(HighNoiseRecordToggleHelpText), nameof(ActionHintText)
    ];

    /// <summary>
    /// Builds an initial snapshot through LiveInputSnapshotMapper at 72 dBA and passes no stores.
    /// Threshold commits are then not saved anywhere, and RetentionSettings is null.
    /// </summary>
    public MonitoringViewModel()
        : this(LiveInputSnapshotMapper.CreateInitialSnapshot(72d), null, null)
    {
    }

    public MonitoringViewModel(MonitoringSnapshot snapshot)
        : this(snapshot, null, null)
    {
    }

    public MonitoringViewModel(MonitoringSnapshot snapshot, IUserThresholdSettingsStore? userThresholdSettingsStore)
        : this(snapshot, userThresholdSettingsStore, null)
    {
    }

    /// <summary>
    /// The commands must be created before ApplySnapshot, because its notifications cast each
    /// command to RelayCommand and call NotifyCanExecuteChanged. Field initializers such as
    /// EventRecords and DeviceSetup already exist by this point. Each command's CanExecute reads
    /// the matching computed property, so it changes only when a notify helper re-queries it.
    /// </summary>
    public MonitoringViewModel(MonitoringSnapshot snapshot, IUserThresholdSettingsStore? userThresholdSettingsStore, IRetentionSettingsStore? retentionSettingsStore)
    {
        ArgumentNullException.ThrowIfNull(snapshot);

        _userThresholdSettingsStore = userThresholdSettingsStore;
        RetentionSettings = retentionSettingsStore is null ? null : new RetentionSettingsViewModel(retentionSettingsStore);
        StartCommand = new RelayCommand(() => StartMonitoring(), () => CanStart);
        PauseCommand = new RelayCommand(() => PauseMonitoring(), () => CanPause);
        StopCommand = new RelayCommand(() => StopMonitoring(), () => CanStop);
        DecreaseThresholdCommand = new RelayCommand(() => AdjustThreshold(-1d), () => CanEditThreshold);
        IncreaseThresholdCommand = new RelayCommand(() => AdjustThreshold(1d), () => CanEditThreshold);
        ConfirmThresholdCommand = new RelayCommand(() => TryConfirmThreshold(), () => CanConfirmThreshold);
        // Subscribes the initial statistics instance here; ApplyStatistics moves the subscription
        // when it swaps instances.
        _statistics.PropertyChanged += Statistics_OnPropertyChanged;
        EventRecords.PropertyChanged += EventRecords_OnPropertyChanged;
        ApplySnapshot(snapshot);
    }

    public NoiseEventListViewModel EventRecords { get; } = new();
    public NoiseEventFilterViewModel StatisticsFilter { get; } = new();
    /// <summary>
    /// Placeholder statistics over no events until ApplyStatistics supplies a real instance.
    /// </summary>
    private NoiseEventStatisticsViewModel _statistics = NoiseEventStatisticsViewModel.Create(
        Array.Empty<NoiseEvent>());
    private MonitoredHighNoiseStatisticsViewModel _monitoredStatistics = MonitoredHighNoiseStatisticsViewModel.CreateEmpty();
    public ICommand StartCommand { get; }
    public ICommand PauseCommand { get; }
    public ICommand StopCommand { get; }
    public ICommand DecreaseThresholdCommand { get; }
    public ICommand IncreaseThresholdCommand { get; }
    public ICommand ConfirmThresholdCommand { get; }
    public NoiseEventStatisticsViewModel Statistics => _statistics;
    public MonitoredHighNoiseStatisticsViewModel MonitoredStatistics => _monitoredStatistics;
    public bool IsStatisticsLoading => _isStatisticsLoading;
    public bool CanRefreshStatistics => !IsStatisticsLoading;
    /// <summary>
    /// Export needs a finished load and at least one occurrence in MonitoredStatistics.
    /// </summary>
    public bool CanExportStatistics => !IsStatisticsLoading && MonitoredStatistics.HasOccurrences;
    public bool HasStatisticsError => !string.IsNullOrWhiteSpace(StatisticsErrorText);
    /// <summary>
    /// The empty state stays off before the first completed load, while a load runs and while an
    /// error is shown.
    /// </summary>
    public bool ShouldShowStatisticsEmptyState => _hasCompletedStatisticsLoad && !IsStatisticsLoading && !HasStatisticsError && MonitoredStatistics.HasNoOccurrences;

    public string? StatisticsErrorText => _statisticsErrorText;

    /// <summary>
    /// Gives the loading message while a load runs, the error text when one is set, and empty text
    /// otherwise.
    /// </summary>
    public string StatisticsStatusText => IsStatisticsLoading
        ? "正在读取统计…"
        : HasStatisticsError ? StatisticsErrorText ?? string.Empty : string.Empty;

    public bool IsEvidenceRetentionConsentRequired => _isEvidenceRetentionConsentRequired;

    public bool IsHighNoiseRecoveryRecommended => _isHighNoiseRecoveryRecommended;

    public bool IsProductInitializationRetryAvailable => _isProductInitializationRetryAvailable;

    public bool IsProductInitializationRetryInProgress => _isProductInitializationRetryInProgress;

    public bool CanRetryProductInitialization => IsProductInitializationRetryAvailable && !IsProductInitializationRetryInProgress;

    public RetentionSettingsViewModel? RetentionSettings { get; }
    public bool HasRetentionSettings => RetentionSettings is not null;
    public EvidenceStorageStatusViewModel EvidenceStorage { get; } = new();
    public EvidenceExportViewModel EvidenceExport { get; } = new();
    public DiagnosticsPackageViewModel DiagnosticsPackage { get; } = new();
    public DeviceSetupViewModel DeviceSetup { get; } = new();
    public CalibrationSettingsViewModel CalibrationSettings { get; } = new();


    /// <summary>
    /// Both event methods forward to EventRecords. A change of its selected item is relayed as a
    /// change of EventRecords by EventRecords_OnPropertyChanged.
    /// </summary>
    public void LoadEvents(IEnumerable<NoiseEvent> events)
    {
        EventRecords.Load(events);
    }

    public void AddOrUpdateEvent(NoiseEvent noiseEvent)
    {
        EventRecords.AddOrUpdate(noiseEvent);
    }

    /// <summary>
    /// Marks a load as in progress and clears any earlier error. The previous MonitoredStatistics
    /// stays visible until ApplyMonitoredStatistics or a failure report ends the load.
    /// </summary>
    public void BeginStatisticsLoad()
    {
        _isStatisticsLoading = true;
        _statisticsErrorText = null;
        NotifyStatisticsStateChanged();
    }

    /// <summary>
    /// Swaps the calendar statistics instance. The handler is detached from the old instance first,
    /// so its later date changes no longer drive EventRecords. The event list is then aligned with
    /// the new selected date. Loading flags are not touched here; ApplyMonitoredStatistics ends the
    /// load.
    /// </summary>
    public void ApplyStatistics(NoiseEventStatisticsViewModel statistics)
    {
        ArgumentNullException.ThrowIfNull(statistics);
        _statistics.PropertyChanged -= Statistics_OnPropertyChanged;
        _statistics = statistics;
        _statistics.PropertyChanged += Statistics_OnPropertyChanged;
        SynchronizeEventRecordSelectionToStatisticsDate();
        OnPropertyChanged(nameof(Statistics));
    }

    /// <summary>
    /// Ends a load with success. It stores the new counts, clears the loading flag and the error,
    /// and records that a load has completed, so the empty state may now show.
    /// </summary>
    public void ApplyMonitoredStatistics(MonitoredHighNoiseStatisticsViewModel statistics)
    {
        ArgumentNullException.ThrowIfNull(statistics);
        _monitoredStatistics = statistics;
        _isStatisticsLoading = false;
        _hasCompletedStatisticsLoad = true;
        _statisticsErrorText = null;
        NotifyStatisticsStateChanged();
    }

    /// <summary>
    /// Ends a load with a caller-supplied message, trimmed; null or whitespace throws. Unlike a
    /// success, this leaves _hasCompletedStatisticsLoad as it was.
    /// </summary>
    public void ReportStatisticsFilterValidationFailure(string message)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(message);
        _isStatisticsLoading = false;
        _statisticsErrorText = message.Trim();
        NotifyStatisticsStateChanged();
    }

    /// <summary>
    /// Ends a load with a fixed message and keeps both existing statistics instances.
    /// </summary>
    public void ReportStatisticsLoadFailure()
    {
        _isStatisticsLoading = false;
        _statisticsErrorText = "无法读取本机阈值触发统计；当前显示的既有触发统计未被改写。请稍后刷新。";
        NotifyStatisticsStateChanged();
    }

    /// <summary>
    /// Returns without notifying when the value is unchanged. Otherwise it raises the flag and the
    /// texts that read it: StartActionText switches to the consent wording, and ActionHintText
    /// shows the first-start notice while stopped.
    /// </summary>
    public void SetEvidenceRetentionConsentRequired(bool isRequired)
    {
        if (_isEvidenceRetentionConsentRequired == isRequired)
        {
            return;
        }

        _isEvidenceRetentionConsentRequired = isRequired;
        OnPropertyChanged(nameof(IsEvidenceRetentionConsentRequired));
        OnPropertyChanged(nameof(StartActionText));
        OnPropertyChanged(nameof(ActionHintText));
        OnPropertyChanged(nameof(HighNoiseRecordToggleText));
    }

    /// <summary>
    /// Returns without notifying when the value is unchanged. While a session is open, a
    /// recommendation switches the toggle text to the resume wording.
    /// </summary>
    public void SetHighNoiseRecoveryRecommended(bool isRecommended)
    {
        if (_isHighNoiseRecoveryRecommended == isRecommended)
        {
            return;
        }

        _isHighNoiseRecoveryRecommended = isRecommended;
        OnPropertyChanged(nameof(IsHighNoiseRecoveryRecommended));
        OnPropertyChanged(nameof(HighNoiseRecordToggleText));
        OnPropertyChanged(nameof(CanToggleHighNoiseRecord));
        OnPropertyChanged(nameof(HighNoiseRecordToggleDisabledReason));
        OnPropertyChanged(nameof(ActionHintText));
    }

    /// <summary>
    /// In-progress forces availability off, so (true, true) is stored as (false, true) and
    /// CanRetryProductInitialization stays false while a retry runs. Each flag raises its own
    /// change only when it actually changed. CanRetryProductInitialization is raised whenever
    /// either flag changed.
    /// </summary>
    public void SetProductInitializationRetryState(bool isAvailable, bool isInProgress)
    {
        if (isInProgress)
        {
            isAvailable = false;
        }

        bool availabilityChanged = _isProductInitializationRetryAvailable != isAvailable;
        bool progressChanged = _isProductInitializationRetryInProgress != isInProgress;
        if (!availabilityChanged && !progressChanged)
        {
            return;
        }

        _isProductInitializationRetryAvailable = isAvailable;
        _isProductInitializationRetryInProgress = isInProgress;
        if (availabilityChanged)
        {
            OnPropertyChanged(nameof(IsProductInitializationRetryAvailable));
        }

        if (progressChanged)
        {
            OnPropertyChanged(nameof(IsProductInitializationRetryInProgress));
        }

        OnPropertyChanged(nameof(CanRetryProductInitialization));
    }

    public int SelectedNavigationIndex
    {
        get => _selectedNavigationIndex;
        set
        {
            // Clamps an out-of-range index to the five pages 0 to 4, so 7 selects 4 and -1 selects
            // 0. The text is raised only when the clamped value changed.
            if (SetProperty(ref _selectedNavigationIndex, Math.Clamp(value, 0, 4)))
            {
                OnPropertyChanged(nameof(SelectedNavigationText));
            }
        }
    }

    public string SelectedNavigationText => SelectedNavigationIndex switch
    {
        0 => "监测",
        1 => "响应",
        2 => "统计",
        3 => "设备",
        _ => "设置"
    };

    public string DeviceName => string.IsNullOrWhiteSpace(_deviceName)
        ? "未选择录音设备"
        : _deviceName;

    public AudioInputState InputState => _inputState;
    public CalibrationDisplayState CalibrationState => _calibrationState;
    public MonitoringRunState RunState => _runState;
    /// <summary>
    /// Valid input needs both the Available state and a finite level. ApplySnapshot already stores
    /// null for any other level, so Available with a null level still reads as invalid.
    /// </summary>
    public bool HasValidInput => InputState == AudioInputState.Available && CurrentDba is { } dba && double.IsFinite(dba);
    public double? CurrentDba => _currentDba;
    /// <summary>
    /// Shows a dash instead of a number whenever input is invalid, so a lost device is not shown as
    /// a low reading.
    /// </summary>
    public string CurrentDbaText => HasValidInput ? FormatDba(CurrentDba!.Value) : "—";
    public string DbaUnitText => _measurementUnit;

    /// <summary>
    /// Connecting has two texts. When the snapshot's connection text equals the settings-apply
    /// message, that message is passed through; otherwise the generic connecting text is used.
    /// Available without a finite level gives the waiting text. Unlisted states fall to the
    /// default.
    /// </summary>
    public string InputReasonText => InputState switch
    {
        AudioInputState.PermissionDenied => "麦克风权限被拒绝，请在 Windows 隐私设置中允许访问",
        AudioInputState.Connecting when string.Equals(_deviceConnectionText, "正在应用新设置", StringComparison.Ordinal) => "正在应用新设置",
        AudioInputState.Connecting => "正在连接麦克风",
        AudioInputState.NoRecordingDevice => "未找到可用的录音设备",
        AudioInputState.Available when !HasFiniteCurrentDba => "正在等待实时声音",
        AudioInputState.Available => "实时声音正常",
        AudioInputState.DeviceMuted => "麦克风已静音或没有可用信号",
        AudioInputState.DeviceDisconnected => "所选录音设备已断开",
        AudioInputState.DroppedFrames => "声音接收中断，正在自动重连",
        AudioInputState.InputStreamFailed => "麦克风连接失败，可立即重连",
        _ => "无法确认麦克风状态"
    };

    public string InvalidInputMessage => HasValidInput ? string.Empty : $"实时声音不可用 · {InputReasonText}";

    /// <summary>
    /// True when permission is denied, or when an operational error's text contains
    /// MicrophonePermissionMarker.
    /// </summary>
    public bool CanOpenMicrophonePrivacySettings =>
        InputState == AudioInputState.PermissionDenied
        || (HasOperationalError && OperationalErrorText.Contains(MicrophonePermissionMarker, StringComparison.Ordinal));

    /// <summary>
    /// Retry and device setup are offered only for the five device-side failure states;
    /// PermissionDenied and Connecting are excluded.
    /// </summary>
    public bool CanRetryMicrophoneConnection => InputState is
        AudioInputState.NoRecordingDevice or AudioInputState.DeviceMuted or AudioInputState.DeviceDisconnected
        or AudioInputState.DroppedFrames or AudioInputState.InputStreamFailed;
    public bool CanOpenCaptureDeviceSetup => CanRetryMicrophoneConnection;

    public string LiveInputStatusText => HasValidInput
        ? "实时声音：正常"
        : CanRetryMicrophoneConnection
            ? $"实时声音：正在自动重连（{InputReasonText}）"
            : $"实时声音：{InputReasonText}";

    /// <summary>
    /// Available with valid input shows the snapshot's connection text, or a default when it is
    /// blank. Available without a level shows the connection text unless it contains the phrase
    /// tested here, in which case the checking text replaces it. Connecting and all other states
    /// map to fixed texts.
    /// </summary>
    public string DeviceStatusText => InputState switch
    {
        AudioInputState.Connecting => "正在连接",
        AudioInputState.Available when HasValidInput => string.IsNullOrWhiteSpace(_deviceConnectionText) ? "正常" : _deviceConnectionText,
        AudioInputState.Available when !string.IsNullOrWhiteSpace(_deviceConnectionText) && !_deviceConnectionText.Contains("连续静音", StringComparison.Ordinal) => _deviceConnectionText,
        AudioInputState.Available => "检查中",
        _ => "异常"
    };

    public string DeviceStatusSymbol => InputState switch
    {
        AudioInputState.Available when HasValidInput => "●",
        AudioInputState.Connecting => "…",
        AudioInputState.Available => "○",
        _ => "!"
    };

    public string DeviceDetailsText => $"{DeviceName} · {DeviceStatusText} · {InputQualityText} · {BatteryText}";

    /// <summary>
    /// The snapshot's quality text wins when present; otherwise the fallback depends on
    /// HasValidInput.
    /// </summary>
    public string InputQualityText => !string.IsNullOrWhiteSpace(_inputQualityText)
        ? _inputQualityText
        : HasValidInput ? "输入质量待检查" : "没有有效输入";

    /// <summary>
    /// Clamps the percentage for display, so 130 shows as 100% and -5 as 0%. A null value shows the
    /// unknown text.
    /// </summary>
    public string BatteryText => _batteryPercent is { } batteryPercent
        ? $"电量 {Math.Clamp(batteryPercent, 0, 100).ToString(CultureInfo.InvariantCulture)}%"
        : "电量未知";
    public bool IsDemoInput => _isDemoInput;

    public bool IsRuntimeControlAvailable => _isRuntimeControlAvailable;

    /// <summary>
    /// Falls back to a fixed reason when none is set. SetRuntimeControlAvailability supplies its
    /// own default when it disables control.
    /// </summary>
    public string RuntimeUnavailableReason => string.IsNullOrWhiteSpace(_runtimeUnavailableReason)
        ? "高噪记录功能不可用。"
        : _runtimeUnavailableReason!;

    public bool IsControlOperationPending => _isControlOperationPending;

    public bool HasOperationalError => !string.IsNullOrWhiteSpace(_operationalErrorText);

    public string OperationalErrorText => _operationalErrorText ?? string.Empty;

    /// <summary>
    /// Priority runs from operational error, to threshold editor error (input, then settings, then
    /// capture configuration), to input state. Available, Connecting and unknown states give empty
    /// text, which makes HasMonitoringStatus false.
    /// </summary>
    public string MonitoringStatusText => HasOperationalError
        ? OperationalErrorText
        : HasThresholdEditorError ? ThresholdEditorErrorText
        : InputState switch
        {
            AudioInputState.PermissionDenied => "无法使用麦克风，请在 Windows 设置中允许访问。",
            AudioInputState.NoRecordingDevice => "未找到可用的收音设备。",
            AudioInputState.DeviceMuted => "收音设备已静音或没有可用信号。",
            AudioInputState.DeviceDisconnected => "当前收音设备已断开。",
            AudioInputState.DroppedFrames => "声音接收中断，正在自动重连。",
            AudioInputState.InputStreamFailed => "收音设备连接失败，请稍后重试。",
            _ => string.Empty
        };

    public bool HasMonitoringStatus => !string.IsNullOrWhiteSpace(MonitoringStatusText);

    public string InputProvenanceText => IsDemoInput
        ? "演示输入 · 尚未接入真实麦克风，不作为测量结果"
        : HasValidInput ? "本机麦克风输入" : "等待本机麦克风输入";

    /// <summary>
    /// The range flag and the calibrated flag exclude each other, and both are false without valid
    /// input. Any calibration state other than Uncalibrated counts as calibrated.
    /// </summary>
    public bool ShowEstimatedRange => HasValidInput && CalibrationState == CalibrationDisplayState.Uncalibrated;
    public bool IsCalibrated => HasValidInput && CalibrationState != CalibrationDisplayState.Uncalibrated;

    public string CalibrationStatusText => CalibrationState switch
    {
        CalibrationDisplayState.DeviceAutoCalibrated => "设备自动校准",
        CalibrationDisplayState.ReferenceCalibrated => "参考校准（非计量级）",
        _ => "未校准 · ±5 dB"
    };

    public string CalibrationSymbol => CalibrationState == CalibrationDisplayState.Uncalibrated ? "○" : "✓";

    /// <summary>
    /// CurrentDba has a value here because ShowEstimatedRange implies HasValidInput, which requires
    /// a finite level.
    /// </summary>
    public double? EstimatedLowerDba => ShowEstimatedRange ? CurrentDba!.Value - UncalibratedRangeHalfWidth : null;
    public double? EstimatedUpperDba => ShowEstimatedRange ? CurrentDba!.Value + UncalibratedRangeHalfWidth : null;

    /// <summary>
    /// FormatDba rounds each bound. A level of 68.4 gives 63.4 and 73.4, shown as 63—73 dBA.
    /// </summary>
    public string EstimatedRangeText => ShowEstimatedRange
        ? $"估算范围 {FormatDba(EstimatedLowerDba!.Value)}—{FormatDba(EstimatedUpperDba!.Value)} dBA"
        : string.Empty;

    public double ThresholdDba => _thresholdDba;
    public string ThresholdDraftText
    {
        get => _thresholdDraftText;
        // Refuses edits while CanEditThreshold is false: the draft is kept, and an input error
        // says whether a refresh or another block is the cause. A null value is stored as an empty
        // string, which later fails parsing. Only a real change runs validation, which may update
        // ThresholdDba and drop a confirmation.
        set
        {
            if (!CanEditThreshold)
            {
                _thresholdInputErrorText = IsCaptureConfigurationRefreshing
                    ? "正在应用上一项阈值，请稍候。"
                    : "当前无法修改阈值。";
                NotifyThresholdStateChanged();
                return;
            }

            string normalizedValue = value ?? string.Empty;
            if (SetProperty(ref _thresholdDraftText, normalizedValue))
            {
                UpdateThresholdDraftValidation();
            }
        }
    }

    public bool IsThresholdConfirmed => _confirmedThresholdDba is not null;
    public double? ConfirmedThresholdDba => _confirmedThresholdDba;
    public double? LastPersistedThresholdDba => _lastPersistedThresholdDba;
    public double? FrozenSessionThresholdDba => _frozenSessionThresholdDba;
    /// <summary>
    /// Editing is blocked for demo input, during a pending control operation and while capture
    /// configuration refreshes. RunState is not checked here.
    /// </summary>
    public bool CanEditThreshold => !IsDemoInput && !IsControlOperationPending && !IsCaptureConfigurationRefreshing;
    /// <summary>
    /// Confirming also needs a draft that parses and passes the range check.
    /// </summary>
    public bool CanConfirmThreshold => CanEditThreshold
        && !IsCaptureConfigurationRefreshing
        && TryGetDraftThreshold(out _, out _);
    public bool IsCaptureConfigurationRefreshing => _isCaptureConfigurationRefreshing;
    public bool HasCaptureConfigurationError => !string.IsNullOrWhiteSpace(_captureConfigurationErrorText);
    public string CaptureConfigurationErrorText => _captureConfigurationErrorText ?? string.Empty;
    public bool HasThresholdInputError => !string.IsNullOrWhiteSpace(_thresholdInputErrorText);
    public string ThresholdInputErrorText => _thresholdInputErrorText ?? string.Empty;
    public bool HasThresholdSettingsError => !string.IsNullOrWhiteSpace(_thresholdSettingsErrorText);
    public string ThresholdSettingsErrorText => _thresholdSettingsErrorText ?? string.Empty;
    /// <summary>
    /// Editor errors rank input first, then settings, then capture configuration, and
    /// ThresholdEditorErrorText picks the first present.
    /// </summary>
    public bool HasThresholdEditorError => HasThresholdInputError || HasThresholdSettingsError || HasCaptureConfigurationError;
    public string ThresholdEditorErrorText => HasThresholdInputError
        ? ThresholdInputErrorText
        : HasThresholdSettingsError ? ThresholdSettingsErrorText : CaptureConfigurationErrorText;

    /// <summary>
    /// The checks run in a fixed order. The default case reads ConfirmedThresholdDba only after the
    /// unconfirmed case has returned, so a value is present there. Monitoring without a frozen
    /// value also falls to the default case.
    /// </summary>
    public string ThresholdConfirmationStatusText
    {
        get
        {
            if (IsDemoInput)
            {
                return "演示输入不保存阈值，也不会启动检测或录音。";
            }

            if (HasThresholdSettingsError)
            {
                return ThresholdSettingsErrorText;
            }

            if (!IsThresholdConfirmed)
            {
                return "开始前请确认一个 dBA 值；未确认时不会启动高噪记录或保存事件。";
            }

            if (IsCaptureConfigurationRefreshing)
            {
                return "正在把已确认值冻结到当前录音设备；完成前不能开始高噪记录。";
            }

            if (HasCaptureConfigurationError)
            {
                return CaptureConfigurationErrorText;
            }

            switch (RunState)
            {
                case MonitoringRunState.Monitoring when FrozenSessionThresholdDba is { } frozenThreshold:
                    return $"本次记录已冻结为 {FormatDba(frozenThreshold)} dBA；高噪记录中不能修改。";
                case MonitoringRunState.Paused:
                    return "已暂停；现在确认的新值将在下一新会话生效。";
                default:
                    return $"已确认 {FormatDba(ConfirmedThresholdDba!.Value)} dBA；开始时会冻结到新会话。";
            }
        }
    }

    public string ThresholdSafetyNoticeText => IsDemoInput
        ? "演示输入不是真实环境测量；此 dBA 值仅用于本机读数/估算的提醒与记录，仅为非专业计量估算，不是法律或法规阈值。72 dBA 仅为开发阶段初始候选。"
        : "此 dBA 值仅用于本机读数/估算的提醒与记录，仅为非专业计量估算，不是法律或法规阈值。72 dBA 仅为开发阶段初始候选。";
    /// <summary>
    /// Rounds through FormatDba, so a threshold of 72.5 shows as 73.
    /// </summary>
    public string ThresholdText => $"设定值 {FormatDba(ThresholdDba)} dBA";
    public SoundClassificationAvailability ClassificationAvailability => _classificationAvailability;

    /// <summary>
    /// Throws for any value outside the two handled ones. ApplySnapshot rejects undefined values
    /// first, so no snapshot can store one.
    /// </summary>
    public string ClassificationAvailabilityText => _classificationAvailability switch
    {
        SoundClassificationAvailability.Available => "分类模型可用",
        SoundClassificationAvailability.Unavailable => "模型或推理不可用，分类不可用",
        _ => throw new InvalidOperationException("Unknown sound-classification availability.")
    };

    /// <summary>
    /// The order matters. Invalid input shows the unknown label even when the model is unavailable.
    /// An available model with a blank type or a low confidence also shows unknown. Only a reliable
    /// result shows the suspected type with its prefix.
    /// </summary>
    public string SoundTypeText => !HasValidInput
        ? "未知杂音"
        : _classificationAvailability == SoundClassificationAvailability.Unavailable
            ? "暂时无法识别"
            : !HasReliableClassification
                ? "未知杂音"
                : $"疑似{_suspectedSoundType}";

    /// <summary>
    /// Picks a symbol by ordinal substring checks on SoundTypeText, and the first match wins. Any
    /// label that contains none of the tested characters gets "?".
    /// </summary>
    public string SoundTypeSymbol
    {
        get
        {
            var label = SoundTypeText;
            return label.Contains('敲') ? "🔨"
                : label.Contains("音乐", StringComparison.Ordinal) ? "♫"
                : label.Contains('犬') || label.Contains('狗') ? "🐾"
                : label.Contains("人声", StringComparison.Ordinal) || label.Contains('喊') ? "◌"
                : label.Contains("装修", StringComparison.Ordinal) ? "⚒"
                : "?";
        }
    }

    /// <summary>
    /// Clamps the confidence to 0–1 and formats it as a whole percent in the invariant culture, so
    /// 0.82 shows 82 and 1.7 shows 100. A missing or non-finite value gives the waiting text. A
    /// confidence under 0.20 is shown together with the unknown-label wording.
    /// </summary>
    public string SoundConfidenceText
    {
        get
        {
            if (!HasValidInput)
            {
                return "等待有效输入";
            }

            if (_classificationAvailability == SoundClassificationAvailability.Unavailable)
            {
                return ClassificationAvailabilityText;
            }

            if (_classificationConfidence is not { } confidenceValue || !double.IsFinite(confidenceValue))
            {
                return "分类等待中";
            }

            var confidence = Math.Clamp(confidenceValue, 0d, 1d).ToString("P0", CultureInfo.InvariantCulture);
            return !HasReliableClassification
                ? $"低置信度 {confidence}，显示为未知杂音"
                : $"{confidence} 置信度";
        }
    }

    /// <summary>
    /// The summary shows the availability text alone only when the model is unavailable and input
    /// is valid; otherwise it combines type and confidence.
    /// </summary>
    public string SoundClassificationSummary => _classificationAvailability != SoundClassificationAvailability.Unavailable || !HasValidInput
        ? $"疑似声音类型 {SoundTypeText} · {SoundConfidenceText}"
        : $"声音分类 · {ClassificationAvailabilityText}";

    public IReadOnlyList<TrendSample> TrendSamples => _trendSamples;

    /// <summary>
    /// The empty text appears only while input is invalid. ApplySnapshot also empties the trend for
    /// any state other than Available.
    /// </summary>
    public string TrendEmptyText => HasValidInput
        ? string.Empty
        : "等待有效输入；设备中断不会被显示为安静。";

    /// <summary>
    /// The peak is the largest finite sample centre. The cast to double? makes Max return null for
    /// an empty sequence instead of throwing, and null selects the dash text.
    /// </summary>
    public string PeakText => !HasValidInput
        ? "峰值 — dBA"
        : _trendSamples
            .Where(sample => double.IsFinite(sample.CenterDba))
            .Select(sample => (double?)sample.CenterDba)
            .Max() is not { } peak
            ? "峰值 — dBA"
            : $"峰值 {FormatDba(peak)} dBA";

    /// <summary>
    /// IsRecording hides event recording while input is invalid; IsRuntimeRecordingActive reports
    /// the raw flag whatever the input state.
    /// </summary>
    public bool IsRecording => HasValidInput && _isRecording;
    public bool IsRuntimeRecordingActive => _isRecording;
    public TimeSpan RecordingElapsed => _recordingElapsed;

    /// <summary>
    /// Below one hour, 65 seconds shows as 01:05. From one hour on the format adds hours, so 3725
    /// seconds shows as 01:02:05.
    /// </summary>
    public string RecordingTimerText => RecordingElapsed.TotalHours >= 1d
        ? RecordingElapsed.ToString(@"hh\:mm\:ss", CultureInfo.InvariantCulture)
        : RecordingElapsed.ToString(@"mm\:ss", CultureInfo.InvariantCulture);

    /// <summary>
    /// Priority runs from invalid input, to active recording with its timer, then to the run state.
    /// </summary>
    public string RecordingStatusText => !HasValidInput
        ? "! 无有效输入"
        : IsRecording
            ? $"● 正在记录 {RecordingTimerText}"
            : RunState == MonitoringRunState.Monitoring
                ? "◉ 高噪记录中"
                : RunState == MonitoringRunState.Paused ? "Ⅱ 已暂停" : "■ 已停止";

    public string HighNoiseRecordingStatusText => IsRecording
        ? $"高噪记录：正在保存 {RecordingTimerText}"
        : RunState switch
        {
            MonitoringRunState.Monitoring when !HasValidInput => "高噪记录：已开启，等待实时声音",
            MonitoringRunState.Monitoring => "高噪记录：已开启",
            MonitoringRunState.Paused => "高噪记录：已暂停",
            _ => "高噪记录：已关闭"
        };

    public bool IsHomeActivityMode
    {
        get => _isHomeActivityMode;
        set
        {
            // Changing the toggle raises only the two home-activity texts; latching is a separate
            // call.
            if (SetProperty(ref _isHomeActivityMode, value))
            {
                OnPropertyChanged(nameof(HomeActivityText));
                OnPropertyChanged(nameof(HomeActivityStatusText));
            }
        }
    }

    public bool IsHomeActivityLatched => _isHomeActivityLatched;
    /// <summary>
    /// Declaring home activity needs an active Monitoring session, no pending operation, runtime
    /// control and real input.
    /// </summary>
    public bool IsHomeActivityDeclarationAvailable => RunState == MonitoringRunState.Monitoring
        && !IsControlOperationPending
        && IsRuntimeControlAvailable
        && !IsDemoInput;

    /// <summary>
    /// A latched declaration wins. A declaration toggled on while an operation is pending shows the
    /// saving text.
    /// </summary>
    public string HomeActivityText => IsHomeActivityLatched
        ? "当前会话用户声明：本户正在活动（已锁存）"
        : IsHomeActivityMode && IsControlOperationPending
            ? "正在保存本会话用户声明（尚未锁存）"
            : IsHomeActivityMode
                ? "当前会话用户声明：本户正在活动"
                : "当前会话用户声明：未标记本户活动";

    public string HomeActivityNoticeText => "该声明只会作为本会话相关已完成事件的用户人工复核标记；不是对声音方向、房间、住户、邻居或责任的事实认定。";

    /// <summary>
    /// A reported status message overrides the computed text until LatchHomeActivityDeclaration or
    /// ClearHomeActivityDeclaration(true) resets it.
    /// </summary>
    public string HomeActivityStatusText => _homeActivityStatusText ?? (IsHomeActivityLatched
        ? "本会话持久声明已保存；已完成及后续终态事件会在本地事务中恰一次生成独立人工复核。"
        : IsHomeActivityDeclarationAvailable
            ? "可在本会话中声明本户正在活动；只有持久化成功后才会锁存，关闭开关不会删除已保存声明。"
            : "仅在高噪记录中可以声明本户活动；停止或开始新记录会清除本次声明。");

    /// <summary>
    /// A second call returns without notifying. Latching clears any reported status, so the latched
    /// text shows.
    /// </summary>
    public void LatchHomeActivityDeclaration()
    {
        if (_isHomeActivityLatched)
        {
            return;
        }

        _isHomeActivityLatched = true;
        _homeActivityStatusText = null;
        NotifyHomeActivityStateChanged();
    }

    /// <summary>
    /// Stores the message trimmed; null or whitespace throws.
    /// </summary>
    public void ReportHomeActivityDeclarationStatus(string message)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(message);
        _homeActivityStatusText = message.Trim();
        NotifyHomeActivityStateChanged();
    }

    /// <summary>
    /// Turns off both the toggle and the latch; with clearStatus false, a reported message stays
    /// visible. Notifications fire only if any of the three values had been set, so clearing an
    /// idle state raises nothing.
    /// </summary>
    public void ClearHomeActivityDeclaration(bool clearStatus = true)
    {
        bool wasVisible = _isHomeActivityMode || _isHomeActivityLatched || !string.IsNullOrWhiteSpace(_homeActivityStatusText);
        _isHomeActivityMode = false;
        _isHomeActivityLatched = false;
        if (clearStatus)
        {
            _homeActivityStatusText = null;
        }

        if (wasVisible)
        {
            NotifyHomeActivityStateChanged();
        }
    }

    /// <summary>
    /// Starting requires all of these: no pending operation, runtime control, real input, a
    /// confirmed threshold, no refresh and no capture error, valid input, and a state other than
    /// Monitoring. Paused meets the last condition, so the same command resumes.
    /// </summary>
    public bool CanStart => !IsControlOperationPending && IsRuntimeControlAvailable && !IsDemoInput && IsThresholdConfirmed && !IsCaptureConfigurationRefreshing && !HasCaptureConfigurationError && HasValidInput && RunState != MonitoringRunState.Monitoring;

    /// <summary>
    /// Pause works only from Monitoring. Stop works from Monitoring or Paused, and neither runtime
    /// availability nor demo input blocks it.
    /// </summary>
    public bool CanPause => !IsControlOperationPending && IsRuntimeControlAvailable && !IsDemoInput && RunState == MonitoringRunState.Monitoring;

    public bool CanStop => !IsControlOperationPending && RunState != MonitoringRunState.Stopped;
    public bool IsHighNoiseRecordOpen => RunState != MonitoringRunState.Stopped;
    /// <summary>
    /// During a pending operation, the in-progress wording follows whether a session is open.
    /// </summary>
    public string HighNoiseRecordToggleText => IsControlOperationPending
        ? IsHighNoiseRecordOpen ? "正在关闭…" : "正在开始…"
        : IsHighNoiseRecoveryRecommended && IsHighNoiseRecordOpen
            ? "恢复高噪记录"
            : IsHighNoiseRecordOpen ? "关闭高噪记录" : "开始高噪记录";

    /// <summary>
    /// With a session open, the toggle stops it. With none open, either CanStart or
    /// CanApplyThresholdAndStart enables it, and the latter accepts a valid draft that is not yet
    /// confirmed.
    /// </summary>
    public bool CanToggleHighNoiseRecord => IsHighNoiseRecordOpen ? CanStop : CanStart || CanApplyThresholdAndStart;

    /// <summary>
    /// Unlike CanStart, this path requires Stopped rather than allowing Paused, and it takes a
    /// confirmable draft in place of a confirmed threshold.
    /// </summary>
    private bool CanApplyThresholdAndStart => !IsControlOperationPending
        && IsRuntimeControlAvailable
        && !IsDemoInput
        && HasValidInput
        && RunState == MonitoringRunState.Stopped
        && CanConfirmThreshold;

    /// <summary>
    /// The reason order is: StopDisabledReason for an open session, then the refresh text, then any
    /// threshold editor error, then StartDisabledReason.
    /// </summary>
    public string HighNoiseRecordToggleDisabledReason
    {
        get
        {
            if (CanToggleHighNoiseRecord)
            {
                return string.Empty;
            }

            if (IsHighNoiseRecordOpen)
            {
                return StopDisabledReason;
            }

            if (IsCaptureConfigurationRefreshing)
            {
                return "正在应用阈值，请稍候";
            }

            if (HasThresholdEditorError)
            {
                return ThresholdEditorErrorText;
            }

            return StartDisabledReason;
        }
    }

    /// <summary>
    /// Appends the disabled reason to the description. Trailing full stops are trimmed from the
    /// reason before one is added back, so a reason that already ends with one does not produce
    /// two.
    /// </summary>
    public string HighNoiseRecordToggleHelpText
    {
        get
        {
            var description = IsHighNoiseRecordOpen
                ? "关闭后会停止记录新的高噪触发；已产生的统计和已保存的片段不会被删除。"
                : "开始后会监测当前收音设备；声音达到当前阈值并通过确认时计为 1 次高噪触发，事件音频按本机留存设置处理。";
            var disabledReason = HighNoiseRecordToggleDisabledReason;
            return string.IsNullOrWhiteSpace(disabledReason)
                ? description
                : $"{description} 当前不可用：{disabledReason.TrimEnd('。')}。";
        }
    }

    public bool ShowStartAction => RunState != MonitoringRunState.Monitoring;
    public bool ShowPauseAction => RunState == MonitoringRunState.Monitoring;
    public bool ShowStopAction => RunState != MonitoringRunState.Stopped;
    /// <summary>
    /// Paused shows the resume wording before any consent wording is considered.
    /// </summary>
    public string StartActionText => RunState == MonitoringRunState.Paused
        ? "继续高噪记录"
        : IsEvidenceRetentionConsentRequired ? "同意并开启高噪记录" : "开启高噪记录";

    /// <summary>
    /// The checks follow CanStart's conditions in order. Reaching the HasValidInput branch means
    /// every other condition held, so CanStart failed only because RunState is Monitoring.
    /// Otherwise the input reason is appended.
    /// </summary>
    public string StartDisabledReason
    {
        get
        {
            if (CanStart)
                return string.Empty;
            if (IsControlOperationPending)
                return "正在准备，请稍候";
            if (!IsRuntimeControlAvailable)
                return RuntimeUnavailableReason;
            if (IsDemoInput)
                return "演示输入不会启动检测、录音或持久化";
            if (!IsThresholdConfirmed)
                return "开始高噪记录不可用：请输入 20–140 dBA 的阈值。";
            if (IsCaptureConfigurationRefreshing)
                return "正在准备，请稍候";
            if (HasCaptureConfigurationError)
                return CaptureConfigurationErrorText;
            if (HasValidInput)
                return "开始高噪记录不可用：已经在高噪记录中";
            return "开始高噪记录不可用：" + InputReasonText;
        }
    }

    /// <summary>
    /// After the shared checks, RunState is Stopped or Paused, because Monitoring would have made
    /// CanPause true. Stopped gives the not-recording text, and Paused gives the already-paused
    /// text.
    /// </summary>
    public string PauseDisabledReason
    {
        get
        {
            if (CanPause)
                return string.Empty;
            if (IsControlOperationPending)
                return "正在准备，请稍候";
            if (!IsRuntimeControlAvailable)
                return RuntimeUnavailableReason;
            if (IsDemoInput)
                return "演示输入不会启动检测、录音或持久化";
            if (RunState != MonitoringRunState.Paused)
                return "暂停不可用：当前未在高噪记录中";
            return "暂停不可用：当前已暂停";
        }
    }

    /// <summary>
    /// Stop is blocked only by a pending operation or by the Stopped state.
    /// </summary>
    public string StopDisabledReason => CanStop
        ? string.Empty
        : IsControlOperationPending ? "正在准备，请稍候" : "停止高噪记录不可用：当前未在高噪记录中";

    /// <summary>
    /// Chooses one hint by priority: pending operation, operational error, runtime availability,
    /// demo input, settings error, missing confirmation, refresh, capture error, first-start
    /// consent while stopped, invalid input, and finally a text for the run state.
    /// </summary>
    public string ActionHintText
    {
        get
        {
            if (IsControlOperationPending)
            {
                return "正在等待本机高噪记录功能确认操作。";
            }

            if (HasOperationalError)
            {
                return OperationalErrorText;
            }

            if (!IsRuntimeControlAvailable)
            {
                return RuntimeUnavailableReason;
            }

            if (IsDemoInput)
            {
                return "演示输入仅用于界面预览，不启动检测、录音或本地持久化。";
            }

            if (HasThresholdSettingsError)
            {
                return ThresholdSettingsErrorText;
            }

            if (!IsThresholdConfirmed)
                return "请先在“监测”页设置一个 20–140 dBA 阈值；72 dBA 只是初始值。";

            if (IsCaptureConfigurationRefreshing)
                return "正在准备，请稍候";
            if (HasCaptureConfigurationError)
                return CaptureConfigurationErrorText;

            if (IsEvidenceRetentionConsentRequired && RunState == MonitoringRunState.Stopped)
            {
                return "首次开启会将超过阈值的声音片段保存在本机；点击“同意并开启高噪记录”即确认。";
            }

            if (!HasValidInput)
            {
                return StartDisabledReason;
            }

            return RunState switch
            {
                MonitoringRunState.Monitoring => "高噪记录中；修改阈值会自动安全切换到新会话。",
                MonitoringRunState.Paused => "已暂停；修改阈值会在下一新会话生效。",
                _ => "已确认阈值，准备就绪；开始时会冻结到新会话。"
            };
        }
    }

    /// <summary>
    /// The threshold and the classification availability are validated before any field is written,
    /// so a rejected snapshot leaves state untouched. The level is kept only for Available input
    /// with a finite value, and the threshold is taken only from the first snapshot. Recording is
    /// kept only while Monitoring with real input. Trend samples are normalized, or emptied when
    /// input is not Available. The frozen threshold and the device gate then follow the new run
    /// state.
    /// </summary>
    public void ApplySnapshot(MonitoringSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        ValidateThreshold(snapshot.ThresholdDba);
        if (!Enum.IsDefined(snapshot.ClassificationAvailability))
        {
            throw new ArgumentOutOfRangeException(
                nameof(snapshot),
                snapshot.ClassificationAvailability,
                "Unknown sound-classification availability.");
        }

        _deviceName = snapshot.DeviceName;
        _inputState = snapshot.InputState;
        _calibrationState = snapshot.CalibrationState;
        _runState = snapshot.RunState;
        // Runs right after _runState changes, so DeviceSetup learns whether events are retained
        // and whether a session is open.
        SynchronizeDeviceSelfCheckRetentionGate();
        _currentDba = snapshot.InputState == AudioInputState.Available
            && snapshot.CurrentDba is { } observedDba
            && double.IsFinite(observedDba)
                ? observedDba
                : null;
        if (!_hasAppliedInitialSnapshot)
        {
            _thresholdDba = snapshot.ThresholdDba;
            _thresholdDraftText = FormatThresholdDraft(snapshot.ThresholdDba);
            _hasAppliedInitialSnapshot = true;
        }

        // Maps the raw type to a user label before storing it; HasReliableClassification later
        // tests this label for blankness.
        _suspectedSoundType = SoundClassificationDisplayLabel.ForUser(snapshot.SuspectedSoundType);
        _classificationConfidence = snapshot.ClassificationConfidence;
        _classificationAvailability = snapshot.ClassificationAvailability;
        _isRecording = snapshot.RunState == MonitoringRunState.Monitoring
            && snapshot.IsRecording
            && !snapshot.IsDemoInput;
        // A negative elapsed time from a snapshot is replaced by zero, where
        // ApplyConfirmedRuntimeRecordingState throws for one.
        _recordingElapsed = _isRecording && snapshot.RecordingElapsed >= TimeSpan.Zero
            ? snapshot.RecordingElapsed
            : TimeSpan.Zero;
        _trendSamples = snapshot.InputState == AudioInputState.Available
            ? NormalizeTrend(snapshot.TrendSamples)
            : EmptyTrend;
        _deviceConnectionText = snapshot.DeviceConnectionText;
        _inputQualityText = snapshot.InputQualityText;
        _batteryPercent = snapshot.BatteryPercent;
        _isDemoInput = snapshot.IsDemoInput;
        UpdateFrozenSessionThreshold();
        NotifyDisplayStateChanged();
        NotifyThresholdStateChanged();
    }

    /// <summary>
    /// The strict form of AdjustThreshold: a range failure or blocked editing throws instead of
    /// returning false. The value becomes an unconfirmed candidate.
    /// </summary>
    public void SetThreshold(double thresholdDba)
    {
        ValidateThreshold(thresholdDba);
        if (!CanEditThreshold)
        {
            throw new InvalidOperationException("当前正在更新采集配置，暂时不能修改阈值。");
        }

        SetUnconfirmedThresholdCandidate(thresholdDba);
    }

    /// <summary>
    /// Steps from the parsed draft when it is valid, and from ThresholdDba otherwise. Draft "80"
    /// with +1 gives 81; an unparsable draft with ThresholdDba at 72 gives 73. Blocked editing, a
    /// zero or non-finite step, or a result outside the accepted range returns false and changes
    /// nothing.
    /// </summary>
    public bool AdjustThreshold(double deltaDba)
    {
        if (!CanEditThreshold || !double.IsFinite(deltaDba) || deltaDba == 0d)
        {
            return false;
        }

        double currentThreshold = TryGetDraftThreshold(out double parsedThreshold, out _)
            ? parsedThreshold
            : _thresholdDba;
        double updatedThreshold = currentThreshold + deltaDba;
        if (!MonitoringProductDefaults.IsReasonableUserThreshold(updatedThreshold))
        {
            return false;
        }

        SetUnconfirmedThresholdCandidate(updatedThreshold);
        return true;
    }

    /// <summary>
    /// Acts only when editing is allowed and the draft is invalid. If the externally applied value
    /// matches the last persisted one within 0.0001, every threshold field is restored to it as
    /// confirmed. Otherwise only the draft text is reset to the last persisted value, or to the
    /// working value when none exists, and then revalidated; no confirmation is set on that path.
    /// </summary>
    public bool TryRestoreInvalidThresholdDraft(double? appliedThresholdDba)
    {
        if (IsDemoInput || !CanEditThreshold || TryGetDraftThreshold(out _, out _))
        {
            return false;
        }

        if (_lastPersistedThresholdDba is { } persistedThreshold
            && appliedThresholdDba is { } appliedThreshold
            && Math.Abs(appliedThreshold - persistedThreshold) <= 0.0001d)
        {
            _thresholdDba = persistedThreshold;
            _thresholdDraftText = FormatThresholdDraft(persistedThreshold);
            _confirmedThresholdDba = persistedThreshold;
            _thresholdInputErrorText = null;
            NotifyThresholdStateChanged();
            return true;
        }

        double lastConfirmedThreshold = _lastPersistedThresholdDba ?? _thresholdDba;
        if (!MonitoringProductDefaults.IsReasonableUserThreshold(lastConfirmedThreshold))
        {
            return false;
        }

        _thresholdDraftText = FormatThresholdDraft(lastConfirmedThreshold);
        UpdateThresholdDraftValidation();
        return true;
    }

    /// <summary>
    /// Runs preparation and then the commit; the commit is skipped when preparation fails.
    /// </summary>
    public bool TryConfirmThreshold()
    {
        return TryPrepareThresholdApplication(out double thresholdDba)
            && TryCommitPreparedThreshold(thresholdDba);
    }

    /// <summary>
    /// Validates without changing the threshold. Demo input sets a settings error, blocked editing
    /// sets an input error, and an invalid draft sets its parse or range error. On success the
    /// input error is cleared and the parsed value is returned; on failure thresholdDba is 0.
    /// </summary>
    public bool TryPrepareThresholdApplication(out double thresholdDba)
    {
        thresholdDba = 0d;
        if (IsDemoInput)
        {
            _thresholdSettingsErrorText = "演示输入不保存阈值，也不会启动检测或录音。";
            NotifyThresholdStateChanged();
            return false;
        }

        if (!CanEditThreshold || IsCaptureConfigurationRefreshing)
        {
            _thresholdInputErrorText = "正在更新设备配置，完成后即可修改阈值。";
            NotifyThresholdStateChanged();
            return false;
        }

        if (!TryGetDraftThreshold(out thresholdDba, out string? validationError))
        {
            _thresholdInputErrorText = validationError;
            NotifyThresholdStateChanged();
            return false;
        }

        _thresholdInputErrorText = null;
        NotifyThresholdStateChanged();
        return true;
    }

    /// <summary>
    /// Commits only when the value is in range and still equals the current draft within 0.0001, so
    /// a draft edited after preparation is rejected. The store saves before any field changes: a
    /// throwing store keeps the previous confirmation and sets a settings error. A null store skips
    /// saving and still confirms.
    /// </summary>
    public bool TryCommitPreparedThreshold(double thresholdDba)
    {
        if (!MonitoringProductDefaults.IsReasonableUserThreshold(thresholdDba)
            || !TryGetDraftThreshold(out double draftThreshold, out _)
            || Math.Abs(draftThreshold - thresholdDba) > 0.0001d)
        {
            _thresholdInputErrorText = "阈值在应用期间发生变化，请稍候让最新数值重新应用。";
            NotifyThresholdStateChanged();
            return false;
        }

        try
        {
            _userThresholdSettingsStore?.SaveConfirmedThreshold(thresholdDba);
        }
        catch (Exception)
        {
            _thresholdSettingsErrorText = "无法保存 dBA 阈值。请检查磁盘空间、文件占用和当前用户的写入权限；高噪记录不会开始。";
            NotifyThresholdStateChanged();
            return false;
        }

        // Every layer takes the value, and all three editor errors are cleared, which removes
        // those blockers from CanStart.
        _thresholdDba = thresholdDba;
        _thresholdDraftText = FormatThresholdDraft(thresholdDba);
        _confirmedThresholdDba = thresholdDba;
        _lastPersistedThresholdDba = thresholdDba;
        _thresholdInputErrorText = null;
        _thresholdSettingsErrorText = null;
        _captureConfigurationErrorText = null;
        NotifyThresholdStateChanged();
        return true;
    }

    /// <summary>
    /// Demo input ignores the result. During Monitoring the method throws rather than replace the
    /// frozen session value. A Loaded result with a null or rejected value falls through to the
    /// default case. Each case other than a valid load clears the confirmed, persisted and frozen
    /// values but keeps the draft and working threshold; it shows the result's message or a
    /// fallback, and NotFound shows no message.
    /// </summary>
    public void ApplyThresholdSettingsLoadResult(UserThresholdSettingsLoadResult result)
    {
        ArgumentNullException.ThrowIfNull(result);
        if (IsDemoInput)
        {
            return;
        }

        if (RunState == MonitoringRunState.Monitoring)
        {
            throw new InvalidOperationException("不能在高噪记录中替换已冻结的阈值设置。");
        }

        switch (result.Status)
        {
            case UserThresholdSettingsLoadStatus.Loaded
                when result.ConfirmedThresholdDba is { } persistedThreshold
                    && MonitoringProductDefaults.IsReasonableUserThreshold(persistedThreshold):
                _thresholdDba = persistedThreshold;
                _thresholdDraftText = FormatThresholdDraft(persistedThreshold);
                _confirmedThresholdDba = persistedThreshold;
                _lastPersistedThresholdDba = persistedThreshold;
                _thresholdInputErrorText = null;
                _thresholdSettingsErrorText = null;
                _captureConfigurationErrorText = null;
                break;
            case UserThresholdSettingsLoadStatus.NotFound:
                ClearThresholdConfirmation(null);
                break;
            case UserThresholdSettingsLoadStatus.InvalidOrUnsupported:
                ClearThresholdConfirmation(string.IsNullOrWhiteSpace(result.UserVisibleMessage)
                    ? "已忽略损坏或旧版本的阈值设置；请重新设置 dBA 阈值。"
                    : result.UserVisibleMessage);
                break;
            case UserThresholdSettingsLoadStatus.Error:
                ClearThresholdConfirmation(string.IsNullOrWhiteSpace(result.UserVisibleMessage)
                    ? "无法读取本机阈值设置；请检查本机存储后重新设置 dBA 阈值。"
                    : result.UserVisibleMessage);
                break;
            default:
                ClearThresholdConfirmation("阈值设置无效；请重新设置 dBA 阈值。");
                break;
        }

        NotifyThresholdStateChanged();
    }

    /// <summary>
    /// Does nothing when the value is unchanged. While true, editing, confirming and starting are
    /// all blocked.
    /// </summary>
    public void SetCaptureConfigurationRefreshing(bool isRefreshing)
    {
        if (_isCaptureConfigurationRefreshing == isRefreshing)
        {
            return;
        }

        _isCaptureConfigurationRefreshing = isRefreshing;
        NotifyThresholdStateChanged();
    }

    /// <summary>
    /// Ends the refresh and stores a trimmed error. The error blocks CanStart until a commit, a
    /// valid load or a new candidate clears it.
    /// </summary>
    public void ReportCaptureConfigurationFailure(string message)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(message);
        _isCaptureConfigurationRefreshing = false;
        _captureConfigurationErrorText = message.Trim();
        NotifyThresholdStateChanged();
    }

    /// <summary>
    /// Returns the confirmed value only when it still passes the range check; otherwise it returns
    /// false with 0.
    /// </summary>
    public bool TryGetConfirmedThreshold(out double thresholdDba)
    {
        if (_confirmedThresholdDba is { } confirmedThreshold
            && MonitoringProductDefaults.IsReasonableUserThreshold(confirmedThreshold))
        {
            thresholdDba = confirmedThreshold;
            return true;
        }

        thresholdDba = 0d;
        return false;
    }

    public void SetRuntimeControlAvailability(bool isAvailable, string? unavailableReason = null)
    {
        // Making control available clears the reason. Making it unavailable stores a trimmed
        // reason, or a default when none is given.
        if (isAvailable)
        {
            _isRuntimeControlAvailable = true;
            _runtimeUnavailableReason = null;
        }
        else
        {
            _isRuntimeControlAvailable = false;
            _runtimeUnavailableReason = string.IsNullOrWhiteSpace(unavailableReason)
                ? "高噪记录功能不可用，无法开始或暂停高噪记录。"
                : unavailableReason.Trim();
        }

        NotifyControlStateChanged();
    }

    /// <summary>
    /// Works as a single-entry guard: while an operation is pending it returns false, and only
    /// CompleteControlOperation releases it. While pending, start, pause, stop and threshold
    /// editing are disabled.
    /// </summary>
    public bool TryBeginControlOperation()
    {
        if (IsControlOperationPending)
        {
            return false;
        }

        _isControlOperationPending = true;
        NotifyControlStateChanged();
        return true;
    }

    public void CompleteControlOperation()
    {
        if (!_isControlOperationPending)
        {
            return;
        }

        _isControlOperationPending = false;
        NotifyControlStateChanged();
    }

    /// <summary>
    /// A checked counter gives each failure a new token (1, 2, …). The latest failure replaces both
    /// the shown text and the current token.
    /// </summary>
    public long ReportOperationalFailure(string message)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(message);
        long failureToken = checked(++_nextOperationalFailureToken);
        _operationalFailureToken = failureToken;
        _operationalErrorText = message.Trim();
        NotifyControlStateChanged();
        return failureToken;
    }

    /// <summary>
    /// Clears only when the token matches the error now shown. After failures 1 and 2,
    /// ClearOperationalFailure(1) returns false and failure 2 stays visible. A zero or negative
    /// token throws, because 0 marks the cleared state.
    /// </summary>
    public bool ClearOperationalFailure(long expectedToken)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(expectedToken);
        if (_operationalFailureToken != expectedToken)
        {
            return false;
        }

        ClearOperationalFailure();
        return true;
    }

    /// <summary>
    /// Clears whatever error is set and raises nothing when no text is set.
    /// </summary>
    public void ClearOperationalFailure()
    {
        if (string.IsNullOrWhiteSpace(_operationalErrorText))
        {
            return;
        }

        _operationalFailureToken = 0;
        _operationalErrorText = null;
        NotifyControlStateChanged();
    }

    /// <summary>
    /// These local transitions are guarded by the Can properties. Starting sets the frozen session
    /// threshold to the confirmed one. Pause and stop also end recording, reset the elapsed time
    /// and clear the frozen value.
    /// </summary>
    public bool StartMonitoring()
    {
        if (!CanStart)
        {
            return false;
        }

        _runState = MonitoringRunState.Monitoring;
        SynchronizeDeviceSelfCheckRetentionGate();
        UpdateFrozenSessionThreshold();
        NotifyDisplayStateChanged();
        NotifyThresholdStateChanged();
        return true;
    }

    public bool PauseMonitoring()
    {
        if (!CanPause)
        {
            return false;
        }

        _runState = MonitoringRunState.Paused;
        SynchronizeDeviceSelfCheckRetentionGate();
        _isRecording = false;
        _recordingElapsed = TimeSpan.Zero;
        UpdateFrozenSessionThreshold();
        NotifyDisplayStateChanged();
        NotifyThresholdStateChanged();
        return true;
    }

    public bool StopMonitoring()
    {
        if (!CanStop)
        {
            return false;
        }

        _runState = MonitoringRunState.Stopped;
        SynchronizeDeviceSelfCheckRetentionGate();
        _isRecording = false;
        _recordingElapsed = TimeSpan.Zero;
        UpdateFrozenSessionThreshold();
        NotifyDisplayStateChanged();
        NotifyThresholdStateChanged();
        return true;
    }

    /// <summary>
    /// Applies a run state reported by the runtime without the Can checks; an undefined value
    /// throws. Leaving Monitoring ends recording and clears the frozen threshold. Entering
    /// Monitoring freezes the current confirmed threshold, which is null when unconfirmed.
    /// </summary>
    public void ApplyConfirmedRuntimeState(MonitoringRunState runState)
    {
        if (!Enum.IsDefined(runState))
        {
            throw new ArgumentOutOfRangeException(nameof(runState), runState, "Unknown monitoring run state.");
        }

        _runState = runState;
        SynchronizeDeviceSelfCheckRetentionGate();
        if (runState != MonitoringRunState.Monitoring)
        {
            _isRecording = false;
            _recordingElapsed = TimeSpan.Zero;
        }

        UpdateFrozenSessionThreshold();
        NotifyDisplayStateChanged();
        NotifyThresholdStateChanged();
    }

    /// <summary>
    /// A negative duration throws. Recording is accepted only while Monitoring with real input, and
    /// the elapsed time is zeroed whenever recording is off. An unchanged pair returns without
    /// notifying.
    /// </summary>
    public void ApplyConfirmedRuntimeRecordingState(bool isEventRecording, TimeSpan recordingElapsed)
    {
        if (recordingElapsed < TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(
                nameof(recordingElapsed),
                recordingElapsed,
                "Recording elapsed time cannot be negative.");
        }

        bool recording = isEventRecording
            && _runState == MonitoringRunState.Monitoring
            && !_isDemoInput;
        TimeSpan elapsed = recording ? recordingElapsed : TimeSpan.Zero;
        if (_isRecording == recording && _recordingElapsed == elapsed)
        {
            return;
        }

        _isRecording = recording;
        _recordingElapsed = elapsed;
        NotifyRecordingStateChanged();
    }

    /// <summary>
    /// Starts the recording timer from zero; the call is refused without valid input or outside
    /// Monitoring.
    /// </summary>
    public bool BeginRecording()
    {
        if (!HasValidInput || RunState != MonitoringRunState.Monitoring)
        {
            return false;
        }

        _isRecording = true;
        _recordingElapsed = TimeSpan.Zero;
        NotifyDisplayStateChanged();
        return true;
    }

    /// <summary>
    /// Clears the recording flag but keeps the elapsed time.
    /// </summary>
    public void EndRecording()
    {
        if (_isRecording)
        {
            _isRecording = false;
            NotifyDisplayStateChanged();
        }
    }

    /// <summary>
    /// Adds time only while IsRecording is true and ignores zero or negative amounts. For example,
    /// 01:05 plus 2 seconds gives 01:07.
    /// </summary>
    public void AdvanceRecording(TimeSpan elapsed)
    {
        if (!IsRecording || elapsed <= TimeSpan.Zero)
        {
            return;
        }

        _recordingElapsed += elapsed;
        OnPropertyChanged(nameof(RecordingElapsed));
        OnPropertyChanged(nameof(RecordingTimerText));
        OnPropertyChanged(nameof(RecordingStatusText));
        OnPropertyChanged(nameof(HighNoiseRecordingStatusText));
    }

    public static MonitoringSnapshot CreateDemoSnapshot()
    {
        // Builds 61 samples running from 60 seconds ago to now. Each level is 58 dBA plus a sine
        // swing of up to ±4, with 10 dBA added for indices 33 to 37, and the bounds sit ±5 around
        // it. Index 0 is 60 seconds ago at 58 dBA.
        var samples = Enumerable.Range(0, 61)
            .Select(index =>
            {
                var secondsAgo = 60 - index;
                var dba = 58d + (Math.Sin(index * 0.33d) * 4d) + (index is > 32 and < 38 ? 10d : 0d);
                return new TrendSample(
                    secondsAgo,
                    dba,
                    dba - UncalibratedRangeHalfWidth,
                    dba + UncalibratedRangeHalfWidth,
                    false);
            })
            .ToArray();

        // The snapshot states Available input, Uncalibrated and Stopped.
        return new MonitoringSnapshot(
            "演示输入 · 客厅蓝牙麦克风",
            AudioInputState.Available,
            CalibrationDisplayState.Uncalibrated,
            MonitoringRunState.Stopped,
            68d,
            72d,
            "敲击声",
            0.82d,
            false,
            TimeSpan.Zero,
            samples,
            "演示状态",
            "模拟数据",
            null,
            true,
            false,
            SoundClassificationAvailability.Available,
            null,
            null);
    }

    private bool HasFiniteCurrentDba => CurrentDba is { } dba && double.IsFinite(dba);

    /// <summary>
    /// All of these must hold: the model is available, the label is not blank, and the confidence
    /// is finite and at least 0.20.
    /// </summary>
    private bool HasReliableClassification =>
        _classificationAvailability == SoundClassificationAvailability.Available
        && !string.IsNullOrWhiteSpace(_suspectedSoundType)
        && _classificationConfidence is { } confidenceValue
        && double.IsFinite(confidenceValue)
        && confidenceValue >= MinimumClassificationDisplayConfidence;

    /// <summary>
    /// Removes samples with a non-finite or out-of-window SecondsAgo (outside 0 to 60) and samples
    /// with a non-finite level; samples at 61, -1 or NaN seconds are dropped. The rest are ordered
    /// by ascending SecondsAgo, newest first. Null or empty input returns EmptyTrend.
    /// </summary>
    private static IReadOnlyList<TrendSample> NormalizeTrend(IReadOnlyList<TrendSample>? samples)
    {
        if (samples is null || samples.Count == 0)
        {
            return EmptyTrend;
        }

        return samples
            .Where(sample => double.IsFinite(sample.SecondsAgo)
                && sample.SecondsAgo is >= 0d and <= 60d
                && double.IsFinite(sample.CenterDba))
            .OrderBy(sample => sample.SecondsAgo)
            .ToArray();
    }

    /// <summary>
    /// Runs after each real draft change. A valid draft becomes ThresholdDba at once, and a
    /// confirmation of a different value is dropped along with any settings error. An equal value
    /// keeps the confirmation, so retyping "72" over a confirmed 72 stays confirmed. An invalid
    /// draft records its error and drops the confirmation.
    /// </summary>
    private void UpdateThresholdDraftValidation()
    {
        if (!CanEditThreshold)
        {
            _thresholdInputErrorText = IsCaptureConfigurationRefreshing
                ? "正在应用上一项阈值，请稍候。"
                : "当前无法修改阈值。";
            NotifyThresholdStateChanged();
            return;
        }

        if (TryGetDraftThreshold(out double thresholdDba, out string? validationError))
        {
            _thresholdDba = thresholdDba;
            _thresholdInputErrorText = null;
            if (_confirmedThresholdDba is { } confirmedThreshold
                && confirmedThreshold != thresholdDba)
            {
                _confirmedThresholdDba = null;
                _thresholdSettingsErrorText = null;
            }
        }
        else
        {
            _thresholdInputErrorText = validationError;
            _confirmedThresholdDba = null;
            _thresholdSettingsErrorText = null;
        }

        NotifyThresholdStateChanged();
    }

    /// <summary>
    /// Used by SetThreshold and AdjustThreshold. It updates the working value and the draft
    /// together, removes the confirmation and clears all three editor errors.
    /// </summary>
    private void SetUnconfirmedThresholdCandidate(double thresholdDba)
    {
        ValidateThreshold(thresholdDba);
        _thresholdDba = thresholdDba;
        _thresholdDraftText = FormatThresholdDraft(thresholdDba);
        _confirmedThresholdDba = null;
        _thresholdInputErrorText = null;
        _thresholdSettingsErrorText = null;
        _captureConfigurationErrorText = null;
        NotifyThresholdStateChanged();
    }

    /// <summary>
    /// Raises no notifications; ApplyThresholdSettingsLoadResult raises the threshold notifications
    /// after its switch.
    /// </summary>
    private void ClearThresholdConfirmation(string? visibleMessage)
    {
        _confirmedThresholdDba = null;
        _lastPersistedThresholdDba = null;
        _frozenSessionThresholdDba = null;
        _thresholdInputErrorText = null;
        _thresholdSettingsErrorText = string.IsNullOrWhiteSpace(visibleMessage) ? null : visibleMessage.Trim();
        _captureConfigurationErrorText = null;
    }

    /// <summary>
    /// Parses with the current culture first, then the invariant culture, so "72.5" is accepted
    /// even where the current culture uses a comma as the decimal separator. NumberStyles.Float
    /// allows a sign, an exponent and surrounding spaces, but no thousands separators.
    /// </summary>
    private bool TryGetDraftThreshold(out double thresholdDba, out string? error)
    {
        string trimmedValue = _thresholdDraftText.Trim();
        if (!double.TryParse(trimmedValue, NumberStyles.Float, CultureInfo.CurrentCulture, out thresholdDba)
            && !double.TryParse(trimmedValue, NumberStyles.Float, CultureInfo.InvariantCulture, out thresholdDba))
        {
            error = "请输入有限的 dBA 数值，例如 80。";
            return false;
        }

        if (!MonitoringProductDefaults.IsReasonableUserThreshold(thresholdDba))
        {
            error = "请输入 20–140 dBA 之间的有限数值。";
            return false;
        }

        error = null;
        return true;
    }

    private void UpdateFrozenSessionThreshold()
    {
        // The frozen value mirrors the confirmed threshold only while Monitoring; every run-state
        // change calls this.
        _frozenSessionThresholdDba = _runState == MonitoringRunState.Monitoring
            ? _confirmedThresholdDba
            : null;
    }

    private void SynchronizeDeviceSelfCheckRetentionGate()
    {
        // Event retention is active only while Monitoring, and the session counts as open while
        // Monitoring or Paused.
        DeviceSetup.SetEventRetentionActive(_runState == MonitoringRunState.Monitoring);
        DeviceSetup.SetMonitoringSessionOpen(_runState != MonitoringRunState.Stopped);
    }

    private static void ValidateThreshold(double thresholdDba)
    {
        MonitoringProductDefaults.ValidateUserThreshold(thresholdDba);
    }

    private static string FormatThresholdDraft(double value)
    {
        // Keeps at most one decimal in the invariant culture: 72 gives "72" and 72.5 gives "72.5".
        return value.ToString("0.#", CultureInfo.InvariantCulture);
    }

    private static string FormatDba(double value)
    {
        // Rounds to a whole dBA, with midpoints away from zero: 72.5 gives "73" and 72.4 gives
        // "72".
        return Math.Round(value, MidpointRounding.AwayFromZero).ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Raises every display name, then re-queries all six commands.
    /// </summary>
    private void NotifyDisplayStateChanged()
    {
        foreach (var propertyName in DisplayPropertyNames)
        {
            OnPropertyChanged(propertyName);
        }

        ((RelayCommand)StartCommand).NotifyCanExecuteChanged();
        ((RelayCommand)PauseCommand).NotifyCanExecuteChanged();
        ((RelayCommand)StopCommand).NotifyCanExecuteChanged();
        ((RelayCommand)DecreaseThresholdCommand).NotifyCanExecuteChanged();
        ((RelayCommand)IncreaseThresholdCommand).NotifyCanExecuteChanged();
        ((RelayCommand)ConfirmThresholdCommand).NotifyCanExecuteChanged();
    }

    private void NotifyRecordingStateChanged()
    {
        OnPropertyChanged(nameof(IsRecording));
        OnPropertyChanged(nameof(IsRuntimeRecordingActive));
        OnPropertyChanged(nameof(RecordingElapsed));
        OnPropertyChanged(nameof(RecordingTimerText));
        OnPropertyChanged(nameof(RecordingStatusText));
    }

    private void NotifyHomeActivityStateChanged()
    {
        OnPropertyChanged(nameof(IsHomeActivityMode));
        OnPropertyChanged(nameof(IsHomeActivityLatched));
        OnPropertyChanged(nameof(IsHomeActivityDeclarationAvailable));
        OnPropertyChanged(nameof(HomeActivityText));
        OnPropertyChanged(nameof(HomeActivityNoticeText));
        OnPropertyChanged(nameof(HomeActivityStatusText));
    }

    private void NotifyStatisticsStateChanged()
    {
        OnPropertyChanged(nameof(Statistics));
        OnPropertyChanged(nameof(MonitoredStatistics));
        OnPropertyChanged(nameof(IsStatisticsLoading));
        OnPropertyChanged(nameof(CanRefreshStatistics));
        OnPropertyChanged(nameof(CanExportStatistics));
        OnPropertyChanged(nameof(HasStatisticsError));
        OnPropertyChanged(nameof(ShouldShowStatisticsEmptyState));
        OnPropertyChanged(nameof(StatisticsErrorText));
        OnPropertyChanged(nameof(StatisticsStatusText));
    }

    /// <summary>
    /// Only a change of SelectedCalendarDate resynchronizes the event list.
    /// </summary>
    private void Statistics_OnPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (string.Equals(e.PropertyName, nameof(NoiseEventStatisticsViewModel.SelectedCalendarDate), StringComparison.Ordinal))
        {
            SynchronizeEventRecordSelectionToStatisticsDate();
        }
    }

    private void EventRecords_OnPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Re-raises EventRecords when its selected item changes, so bindings that go through this
        // view model refresh.
        if (string.Equals(e.PropertyName, nameof(NoiseEventListViewModel.SelectedItem), StringComparison.Ordinal))
        {
            OnPropertyChanged(nameof(EventRecords));
        }
    }

    /// <summary>
    /// Passes the selected date and that day's event ids to EventRecords.
    /// </summary>
    private void SynchronizeEventRecordSelectionToStatisticsDate()
    {
        EventRecords.SynchronizeStatisticsSelection(
            _statistics.SelectedCalendarDate,
            _statistics.SelectedDayEventIds);
    }

    private void NotifyControlStateChanged()
    {
        foreach (var propertyName in ControlStatePropertyNames)
        {
            OnPropertyChanged(propertyName);
        }

        ((RelayCommand)StartCommand).NotifyCanExecuteChanged();
        ((RelayCommand)PauseCommand).NotifyCanExecuteChanged();
        ((RelayCommand)StopCommand).NotifyCanExecuteChanged();
        ((RelayCommand)DecreaseThresholdCommand).NotifyCanExecuteChanged();
        ((RelayCommand)IncreaseThresholdCommand).NotifyCanExecuteChanged();
        ((RelayCommand)ConfirmThresholdCommand).NotifyCanExecuteChanged();
    }

    /// <summary>
    /// A threshold change re-queries Start and the three threshold commands; Pause and Stop do not
    /// read threshold state.
    /// </summary>
    private void NotifyThresholdStateChanged()
    {
        foreach (var propertyName in ThresholdPropertyNames)
        {
            OnPropertyChanged(propertyName);
        }

        ((RelayCommand)StartCommand).NotifyCanExecuteChanged();
        ((RelayCommand)DecreaseThresholdCommand).NotifyCanExecuteChanged();
        ((RelayCommand)IncreaseThresholdCommand).NotifyCanExecuteChanged();
        ((RelayCommand)ConfirmThresholdCommand).NotifyCanExecuteChanged();
    }
}
