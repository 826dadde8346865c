/*
 * Keeps an editable draft of retention and host-startup settings next to the last persisted copy,
 * and keeps both in step with an IRetentionSettingsStore. The constructor loads once through
 * ApplyLoadResult. The editable setters go through SetDraftProperty, which marks unsaved changes,
 * revalidates through RetentionSettings.TryCreate and raises notifications for every derived text
 * and for SaveCommand. TrySave persists the whole draft. TrySaveHostPreferencesOnly persists only
 * the startup and close-window choices on top of the stored recording settings. Reload,
 * DiscardDraft and ApplyLoadResult overwrite the draft from stored or loaded settings and clear
 * the unsaved flag.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Security;
using ValdeNo.Application.Storage;
using ValdeNo.Presentation.Settings;

namespace ValdeNo.Presentation.ViewModels;

/// <summary>
/// Manages user-editable storage retention settings and the draft used by the Settings view.
/// Saving a valid draft persists it locally without applying an active storage policy.
/// </summary>
public sealed class RetentionSettingsViewModel : ObservableObject
{
    /// <summary>
    /// Binary gibibyte (1,073,741,824 bytes); the threshold for auto-adjusting the early-warning
    /// size and the divisor in FormatGiB.
    /// </summary>
    private const long BytesPerGiB = 1L << 30;

    private readonly IRetentionSettingsStore _settingsStore;

    /// <summary>
    /// Last settings loaded or saved. The draft fields below are edited separately;
    /// TrySaveHostPreferencesOnly compares against this value and DiscardDraft restores from it.
    /// </summary>
    private RetentionSettings _currentSettings = RetentionSettings.Default;
    private RetentionSettingsLoadStatus _loadStatus;

    /// <summary>
    /// Draft fields. Only ApplyDraft and the host-preference rollback write them directly;
    /// everything else goes through the property setters so that validation and notifications run.
    /// </summary>
    private int _retentionDays;
    private long _maximumEvidenceBytes;
    private int _recycleBinRetentionDays;
    private long _earlyWarningEvidenceBytes;
    private long _earlyWarningFreeDiskBytes;
    private long _minimumFreeDiskBytes;
    private bool _requestStartWithWindows;
    private RetentionCloseWindowBehavior _closeWindowBehavior;
    private bool _showPowerSleepGuidance;

    /// <summary>
    /// An empty or whitespace value means no message; the matching Has* properties test it with
    /// IsNullOrWhiteSpace.
    /// </summary>
    private string _validationErrorText = string.Empty;
    private string _storageErrorText = string.Empty;
    private string _statusText = string.Empty;
    /// <summary>
    /// Initial host-integration message, shown until ReportHostIntegrationStatus replaces it.
    /// </summary>
    private string _hostIntegrationStatusText = "尚未同步 Windows 启动项；托盘偏好将在保存后由产品宿主应用。";
    private bool _hasHostIntegrationError;
    private bool _hasUnsavedChanges;

    public RetentionSettingsViewModel(IRetentionSettingsStore settingsStore)
    {
        ArgumentNullException.ThrowIfNull(settingsStore);

        _settingsStore = settingsStore;
        // CanExecute reads CanSave, so every change to the draft or to the unsaved flag must end
        // in SaveCommand.NotifyCanExecuteChanged, which NotifyDraftChanged does. The bool returned
        // by TrySave is discarded here.
        SaveCommand = new RelayCommand(
            () => TrySave(),
            () => CanSave);

        // Must run after SaveCommand is assigned, because ApplyLoadResult ends in
        // NotifyDraftChanged, which calls SaveCommand.NotifyCanExecuteChanged. Afterwards the
        // draft equals the loaded settings with no unsaved changes.
        ApplyLoadResult(_settingsStore.Load());
    }

    /// <summary>
    /// Gets the command that persists the current draft when it is valid.
    /// </summary>
    public RelayCommand SaveCommand { get; }

    /// <summary>
    /// Gets the last settings owned by the settings store/load operation, not editable draft edits.
    /// </summary>
    public RetentionSettings CurrentSettings => _currentSettings;

    /// <summary>
    /// Gets the current problem-free retention policy, or null when the draft is readable but not yet
    /// a valid policy.
    /// </summary>
    public StorageRetentionPolicy? DraftPolicy =>
        TryCreateDraft(out var settings, out _)
            ? settings.ToStorageRetentionPolicy()
            : null;

    /// <summary>
    /// Gets a problem-free retention draft, or null when a readable input is outside supported ranges.
    /// </summary>
    public RetentionSettings? DraftSettings =>
        TryCreateDraft(out var settings, out _)
            ? settings
            : null;

    public RetentionSettingsLoadStatus LoadStatus => _loadStatus;

    public int RetentionDays
    {
        get => _retentionDays;
        set
        {
            if (_retentionDays == value)
                return;

            SetDraftProperty(ref _retentionDays, value);
            // Keeps the recycle-bin period no longer than the retention period. With recycle bin
            // at 45 and retention set to 30, recycle bin drops to 30 through its own setter, which
            // notifies and revalidates. Retention values below 1 leave recycle bin unchanged.
            if (value >= 1 && _recycleBinRetentionDays > value)
                RecycleBinRetentionDays = value;
        }
    }

    public string RetentionDaysDisplayText => $"{RetentionDays} 天";

    public long MaximumEvidenceBytes
    {
        get => _maximumEvidenceBytes;
        set
        {
            if (_maximumEvidenceBytes == value)
                return;

            SetDraftProperty(ref _maximumEvidenceBytes, value);

            // Half the new maximum is the lowest acceptable early-warning size. Example: maximum
            // 10 GiB gives a minimum of 5 GiB. A current warning of 2 GiB is below it, so
            // measuredDefault = max(5 GiB, 8 GiB) = 8 GiB, and the warning becomes min(10 GiB − 1,
            // 8 GiB) = 8 GiB.
            var earlyWarningMinimum = value > 0 ? value / 2 : 0;
            // Below 1 GiB the early-warning value is left as it is.
            if (value >= BytesPerGiB)
            {
                var shouldApplyMeasuredDefault =
                    _earlyWarningEvidenceBytes < earlyWarningMinimum ||
                    _earlyWarningEvidenceBytes >= value;
                if (shouldApplyMeasuredDefault)
                {
                    var measuredDefault = Math.Max(
                        earlyWarningMinimum,
                        value * 4 / 5);
                    // value - 1 keeps the warning strictly below the maximum. Assigning through
                    // the property marks the change and raises its notifications.
                    EarlyWarningEvidenceBytes = Math.Min(value - 1, measuredDefault);
                }
            }
        }
    }

    /// <summary>
    /// Shows the same number as FormatGiB with a GB unit label, e.g. 10,737,418,240 bytes → "10
    /// GB".
    /// </summary>
    public string MaximumEvidenceSizeDisplayText =>
        FormatGiB(MaximumEvidenceBytes).Replace(" GiB", " GB", StringComparison.Ordinal);

    public int RecycleBinRetentionDays
    {
        get => _recycleBinRetentionDays;
        set => SetDraftProperty(ref _recycleBinRetentionDays, value);
    }

    public long EarlyWarningEvidenceBytes
    {
        get => _earlyWarningEvidenceBytes;
        set => SetDraftProperty(ref _earlyWarningEvidenceBytes, value);
    }

    public long EarlyWarningFreeDiskBytes
    {
        get => _earlyWarningFreeDiskBytes;
        set => SetDraftProperty(ref _earlyWarningFreeDiskBytes, value);
    }

    public long MinimumFreeDiskBytes
    {
        get => _minimumFreeDiskBytes;
        set => SetDraftProperty(ref _minimumFreeDiskBytes, value);
    }

    public bool RequestStartWithWindows
    {
        get => _requestStartWithWindows;
        set
        {
            if (_requestStartWithWindows == value)
                return;

            SetDraftProperty(ref _requestStartWithWindows, value);
        }
    }

    public RetentionCloseWindowBehavior CloseWindowBehavior
    {
        get => _closeWindowBehavior;
        set
        {
            if (_closeWindowBehavior == value)
                return;

            SetDraftProperty(ref _closeWindowBehavior, value);
            // RequestBackgroundMonitoring is computed from CloseWindowBehavior, so it has to be
            // notified here as well.
            OnPropertyChanged(nameof(RequestBackgroundMonitoring));
        }
    }

    public bool RequestBackgroundMonitoring
    {
        get => CloseWindowBehavior == RetentionCloseWindowBehavior.RequestBackgroundMonitoring;
        // true maps to RequestBackgroundMonitoring and false to ExitAfterDraining. Any other enum
        // value reads as false.
        set => CloseWindowBehavior = value
            ? RetentionCloseWindowBehavior.RequestBackgroundMonitoring
            : RetentionCloseWindowBehavior.ExitAfterDraining;
    }

    public bool ShowPowerSleepGuidance
    {
        get => _showPowerSleepGuidance;
        set => SetDraftProperty(ref _showPowerSleepGuidance, value);
    }

    public bool HasUnsavedChanges => _hasUnsavedChanges;
    /// <summary>
    /// Requires both a pending edit and a draft that RetentionSettings.TryCreate accepts.
    /// </summary>
    public bool CanSave => HasUnsavedChanges && TryCreateDraft(out _, out _);

    public bool HasValidationError => !string.IsNullOrWhiteSpace(_validationErrorText);
    public string ValidationErrorText => _validationErrorText;
    public bool HasStorageError => !string.IsNullOrWhiteSpace(_storageErrorText);
    public string StorageErrorText => _storageErrorText;
    public string StatusText => _statusText;

    public string HostIntegrationStatusText => _hostIntegrationStatusText;
    public bool HasHostIntegrationError => _hasHostIntegrationError;

    public string PolicyPreviewText
    {
        get
        {
            // DraftPolicy reruns TryCreate on each read. Days print with no decimals and sizes go
            // through FormatGiB.
            var policy = DraftPolicy;
            return policy is null
                ? "当前留存设置无效；不会保存或替换现有设置。"
                : $"自动留存 {policy.RetentionPeriod.TotalDays:0} 天；" +
                  $"容量上限 {FormatGiB(policy.MaximumEvidenceBytes)}；" +
                  $"回收站 {policy.RecycleBinRetentionPeriod.TotalDays:0} 天；" +
                  $"容量预警 {FormatGiB(policy.EarlyWarningEvidenceBytes)}；" +
                  $"磁盘预警 {FormatGiB(policy.EarlyWarningFreeDiskBytes)}，" +
                  $"最低 {FormatGiB(policy.MinimumFreeDiskBytes)}。";
        }
    }

    public string BackgroundAndStartupNoticeText
    {
        get
        {
            // Built from the current draft values, so it changes as the user edits, before
            // anything is saved.
            var startup = RequestStartWithWindows
                ? "已保存“开机启动”偏好；产品宿主会为当前 Windows 用户同步启动项，失败时明确提示。"
                : "未请求开机启动；产品宿主会移除当前 Windows 用户的 ValdeNo 启动项。";
            var close = CloseWindowBehavior == RetentionCloseWindowBehavior.RequestBackgroundMonitoring
                ? "已保存“关窗后在后台继续高噪记录”：主窗口关闭时将隐藏到系统托盘；必须从托盘明确退出才会停止应用。"
                : "已选择关窗后退出应用；关闭主窗口会停止高噪记录并安全排空本地写入。";
            return $"{startup}{close}";
        }
    }

    public string PowerSleepGuidanceText => ShowPowerSleepGuidance
        ? "已选择显示休眠/电源提示：仅提示电脑休眠可能造成高噪记录空档；当前版本不修改 Windows 电源计划，也不阻止系统休眠。"
        : "已选择不显示休眠/电源提示；当前版本仍不修改 Windows 电源计划，也不阻止系统休眠。";

    /// <summary>
    /// Reloads retention settings and discards unsaved edits.
    /// </summary>
    public void Reload() => ApplyLoadResult(_settingsStore.Load());

    public void ReportHostIntegrationStatus(string message, bool isError)
    {
        // Rejects null or whitespace with an ArgumentException. Only the two host-integration
        // properties are notified.
        ArgumentException.ThrowIfNullOrWhiteSpace(message);

        _hostIntegrationStatusText = message.Trim();
        _hasHostIntegrationError = isError;
        OnPropertyChanged(nameof(HostIntegrationStatusText));
        OnPropertyChanged(nameof(HasHostIntegrationError));
    }

    public void ReportRuntimePolicyApplied()
    {
        // Only StatusText changes. The draft, the saved settings and the unsaved flag are
        // untouched.
        _statusText = "已自动保存并应用到当前运行。";
        OnPropertyChanged(nameof(StatusText));
    }

    public void ReportRuntimePolicyRefreshFailure()
    {
        _statusText = "设置已保存并用于后续写入；当前存储状态评估暂时失败，软件会自动重试。";
        OnPropertyChanged(nameof(StatusText));
    }

    /// <summary>
    /// Reverts in-progress edits to the last loaded settings without changing persisted data.
    /// </summary>
    public void DiscardDraft(string statusText)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(statusText);

        // Restores from _currentSettings, which after a successful save holds the saved values
        // rather than the last load.
        ApplyDraft(_currentSettings);
        _hasUnsavedChanges = false;
        _validationErrorText = string.Empty;
        _storageErrorText = string.Empty;
        _statusText = statusText.Trim();
        NotifyAllStateChanged();
    }

    /// <summary>
    /// Applies an explicit load result from the settings store.
    /// </summary>
    public void ApplyLoadResult(RetentionSettingsLoadResult result)
    {
        ArgumentNullException.ThrowIfNull(result);

        // An Error status fills the storage error text. The enum's default value yields an empty
        // status text; any other status uses the store's message, falling back to
        // CreateStatusText.
        _currentSettings = result.Settings;
        _loadStatus = result.Status;
        ApplyDraft(result.Settings);
        _hasUnsavedChanges = false;
        _storageErrorText = result.Status == RetentionSettingsLoadStatus.Error
            ? result.UserVisibleMessage ?? "无法读取本机留存设置。"
            : string.Empty;
        _statusText = result.Status != default(RetentionSettingsLoadStatus)
            ? result.UserVisibleMessage ?? CreateStatusText(result.Status)
            : string.Empty;
        // Needed because ApplyDraft writes the fields without going through SetDraftProperty, so
        // validation would otherwise be stale.
        UpdateDraftValidation();
        NotifyAllStateChanged();
    }

    /// <summary>
    /// Persists the current draft only when it is complete and valid.
    /// </summary>
    public bool TrySave()
    {
        // An invalid draft never reaches the store. Validation and status text explain why, and
        // the unsaved flag stays set.
        if (!TryCreateDraft(out var settings, out var validationError))
        {
            _validationErrorText = validationError ?? "留存设置不在支持范围内。";
            _storageErrorText = string.Empty;
            _statusText = "未保存：请先修正留存设置。";
            NotifyDraftChanged();
            return false;
        }

        try
        {
            // Only IO, access, security and invalid-operation exceptions become a user message;
            // any other exception propagates. On failure the draft, _currentSettings and the
            // unsaved flag stay as they were, so the user can retry.
            _settingsStore.Save(settings);
        }
        catch (Exception exception) when (
            exception is IOException ||
            exception is UnauthorizedAccessException ||
            exception is SecurityException ||
            exception is InvalidOperationException)
        {
            _storageErrorText = "无法保存本机记录设置。请检查磁盘空间、文件占用和当前用户的写入权限；现有设置未改变。";
            _statusText = "未保存：本机存储不可用。";
            OnPropertyChanged(nameof(HasStorageError));
            OnPropertyChanged(nameof(StorageErrorText));
            NotifyDraftChanged();
            return false;
        }

        // The draft becomes the new saved copy, so HasUnsavedChanges and CanSave turn false.
        _currentSettings = settings;
        _loadStatus = RetentionSettingsLoadStatus.Loaded;
        _hasUnsavedChanges = false;
        _validationErrorText = string.Empty;
        _storageErrorText = string.Empty;
        _statusText = "已自动保存，正在应用到当前运行…";
        NotifyAllStateChanged();
        return true;
    }

    public bool TrySaveHostPreferencesOnly()
    {
        // Counts as a recording change any edited field except the two host preferences;
        // ShowPowerSleepGuidance is included.
        var recordingSettingsChanged =
            RetentionDays != _currentSettings.RetentionDays ||
            MaximumEvidenceBytes != _currentSettings.MaximumEvidenceBytes ||
            RecycleBinRetentionDays != _currentSettings.RecycleBinRetentionDays ||
            EarlyWarningEvidenceBytes != _currentSettings.EarlyWarningEvidenceBytes ||
            EarlyWarningFreeDiskBytes != _currentSettings.EarlyWarningFreeDiskBytes ||
            MinimumFreeDiskBytes != _currentSettings.MinimumFreeDiskBytes ||
            ShowPowerSleepGuidance != _currentSettings.ShowPowerSleepGuidance;
        // Stored recording values plus the draft's startup and close-window choices. Draft edits
        // to the recording fields are not written and stay in the fields. This path does not call
        // TryCreate.
        var candidate = new RetentionSettings(
            _currentSettings.RetentionDays,
            _currentSettings.MaximumEvidenceBytes,
            _currentSettings.RecycleBinRetentionDays,
            _currentSettings.EarlyWarningEvidenceBytes,
            _currentSettings.EarlyWarningFreeDiskBytes,
            _currentSettings.MinimumFreeDiskBytes,
            RequestStartWithWindows,
            CloseWindowBehavior,
            _currentSettings.ShowPowerSleepGuidance);

        try
        {
            _settingsStore.Save(candidate);
        }
        catch (Exception exception) when (
            exception is IOException ||
            exception is UnauthorizedAccessException ||
            exception is SecurityException ||
            exception is InvalidOperationException)
        {
            // Rolls the two host fields back by writing them directly, which is why each affected
            // property is notified by hand. The unsaved flag then reflects only the recording
            // edits.
            _requestStartWithWindows = _currentSettings.RequestStartWithWindows;
            _closeWindowBehavior = _currentSettings.CloseWindowBehavior;
            _storageErrorText = "无法保存软件运行选项。请检查当前用户的写入权限和本机存储状态；现有设置未改变。";
            _statusText = "软件运行选项未保存；记录保存草稿保持不变。";
            _hasUnsavedChanges = recordingSettingsChanged;
            OnPropertyChanged(nameof(RequestStartWithWindows));
            OnPropertyChanged(nameof(CloseWindowBehavior));
            OnPropertyChanged(nameof(RequestBackgroundMonitoring));
            OnPropertyChanged(nameof(HasStorageError));
            OnPropertyChanged(nameof(StorageErrorText));
            NotifyDraftChanged();
            return false;
        }

        _currentSettings = candidate;
        _loadStatus = RetentionSettingsLoadStatus.Loaded;
        // Remaining recording edits keep HasUnsavedChanges true, so a later TrySave can still
        // persist them.
        _hasUnsavedChanges = recordingSettingsChanged;
        _storageErrorText = string.Empty;
        _statusText = recordingSettingsChanged
            ? "软件运行选项已保存；记录保存仍有未保存的更改。"
            : "软件运行选项已保存并应用。";
        OnPropertyChanged(nameof(CurrentSettings));
        OnPropertyChanged(nameof(LoadStatus));
        OnPropertyChanged(nameof(HasStorageError));
        OnPropertyChanged(nameof(StorageErrorText));
        NotifyDraftChanged();
        return true;
    }

    /// <summary>
    /// Copies values only. Callers must reset _hasUnsavedChanges, revalidate and raise
    /// notifications themselves.
    /// </summary>
    private void ApplyDraft(RetentionSettings settings)
    {
        _retentionDays = settings.RetentionDays;
        _maximumEvidenceBytes = settings.MaximumEvidenceBytes;
        _recycleBinRetentionDays = settings.RecycleBinRetentionDays;
        _earlyWarningEvidenceBytes = settings.EarlyWarningEvidenceBytes;
        _earlyWarningFreeDiskBytes = settings.EarlyWarningFreeDiskBytes;
        _minimumFreeDiskBytes = settings.MinimumFreeDiskBytes;
        _requestStartWithWindows = settings.RequestStartWithWindows;
        _closeWindowBehavior = settings.CloseWindowBehavior;
        _showPowerSleepGuidance = settings.ShowPowerSleepGuidance;
    }

    /// <summary>
    /// Delegates all range checks to RetentionSettings.TryCreate. NotNullWhen lets callers use
    /// settings without a null check once it returns true.
    /// </summary>
    private bool TryCreateDraft(
        [NotNullWhen(true)] out RetentionSettings? settings,
        [NotNullWhen(false)] out string? validationError) =>
        RetentionSettings.TryCreate(
            RetentionDays,
            MaximumEvidenceBytes,
            RecycleBinRetentionDays,
            EarlyWarningEvidenceBytes,
            EarlyWarningFreeDiskBytes,
            MinimumFreeDiskBytes,
            RequestStartWithWindows,
            CloseWindowBehavior,
            ShowPowerSleepGuidance,
            out settings,
            out validationError);

    /// <summary>
    /// CallerMemberName supplies the calling property's name, e.g. "RecycleBinRetentionDays". State
    /// and validation are updated before notifications fire, so handlers read consistent values.
    /// </summary>
    private void SetDraftProperty<T>(
        ref T field,
        T value,
        [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
            return;

        field = value;
        _hasUnsavedChanges = true;
        _statusText = "有未保存的更改。";
        UpdateDraftValidation();
        OnPropertyChanged(propertyName);
        NotifyDraftChanged();
    }

    /// <summary>
    /// A null error from a failed TryCreate falls back to a generic out-of-range message.
    /// </summary>
    private void UpdateDraftValidation() =>
        _validationErrorText = TryCreateDraft(out _, out var validationError)
            ? string.Empty
            : validationError ?? "留存设置不在支持范围内。";

    /// <summary>
    /// Raises every property derived from the draft or the unsaved flag, then refreshes
    /// SaveCommand's CanExecute.
    /// </summary>
    private void NotifyDraftChanged()
    {
        OnPropertyChanged(nameof(DraftPolicy));
        OnPropertyChanged(nameof(DraftSettings));
        OnPropertyChanged(nameof(HasUnsavedChanges));
        OnPropertyChanged(nameof(CanSave));
        OnPropertyChanged(nameof(HasValidationError));
        OnPropertyChanged(nameof(ValidationErrorText));
        OnPropertyChanged(nameof(RetentionDaysDisplayText));
        OnPropertyChanged(nameof(MaximumEvidenceSizeDisplayText));
        OnPropertyChanged(nameof(StatusText));
        OnPropertyChanged(nameof(PolicyPreviewText));
        OnPropertyChanged(nameof(BackgroundAndStartupNoticeText));
        OnPropertyChanged(nameof(PowerSleepGuidanceText));
        SaveCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Used after load, discard and save, when every draft field and the saved copy may have
    /// changed together. It ends with NotifyDraftChanged.
    /// </summary>
    private void NotifyAllStateChanged()
    {
        OnPropertyChanged(nameof(CurrentSettings));
        OnPropertyChanged(nameof(LoadStatus));
        OnPropertyChanged(nameof(RetentionDays));
        OnPropertyChanged(nameof(MaximumEvidenceBytes));
        OnPropertyChanged(nameof(RecycleBinRetentionDays));
        OnPropertyChanged(nameof(EarlyWarningEvidenceBytes));
        OnPropertyChanged(nameof(EarlyWarningFreeDiskBytes));
        OnPropertyChanged(nameof(MinimumFreeDiskBytes));
        OnPropertyChanged(nameof(RequestStartWithWindows));
        OnPropertyChanged(nameof(CloseWindowBehavior));
        OnPropertyChanged(nameof(RequestBackgroundMonitoring));
        OnPropertyChanged(nameof(ShowPowerSleepGuidance));
        OnPropertyChanged(nameof(HasStorageError));
        OnPropertyChanged(nameof(StorageErrorText));
        OnPropertyChanged(nameof(StatusText));
        NotifyDraftChanged();
    }

    /// <summary>
    /// NotFound yields an empty status. Any value outside the listed statuses gets a generic
    /// fallback text.
    /// </summary>
    private static string CreateStatusText(RetentionSettingsLoadStatus status) =>
        status switch
        {
            RetentionSettingsLoadStatus.NotFound => string.Empty,
            RetentionSettingsLoadStatus.Loaded => "已加载本机留存设置。",
            RetentionSettingsLoadStatus.InvalidOrUnsupported => "已忽略不可用留存设置；当前采用安全默认。",
            RetentionSettingsLoadStatus.Error => "无法读取本机留存设置；当前采用安全默认。",
            _ => "留存设置状态未知；当前采用安全默认。"
        };

    /// <summary>
    /// Up to two decimals: 1,610,612,736 bytes → "1.5 GiB"; a third of a GiB → "0.33 GiB".
    /// </summary>
    private static string FormatGiB(long bytes) =>
        $"{bytes / (double)BytesPerGiB:0.##} GiB";
}
