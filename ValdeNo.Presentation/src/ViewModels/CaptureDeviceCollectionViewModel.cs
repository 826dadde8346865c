/*
 * Models one capture input row, covering two things: its place in an unsaved multi-device
 * selection and a draft Windows endpoint volume, plus the immutable result of one endpoint volume
 * read or write. User toggles on IsPendingSelected go out through the pending-selection callback.
 * The owner pushes state back in through the internal setters, which skip that callback. Slider
 * drafts go to a separately installed handler. Bridge results arrive through
 * ApplyWindowsEndpointMasterVolume, which records the confirmed value and normally resets the
 * draft to it. Callers bracket each native operation with paired
 * SetWindowsEndpointMasterVolumeOperationPending calls.
 */
using System.Globalization;

namespace ValdeNo.Presentation.ViewModels;

/// <summary>
/// One independently selectable physical capture input in the pending Settings selection.
/// </summary>
public sealed class CaptureDeviceItemViewModel : ObservableObject
{
    /// <summary>
    /// Invoked only from the public IsPendingSelected setter, so the owner hears about user toggles
    /// but not about changes it made itself through SetPendingSelectedFromOwner or
    /// ApplyPendingSelectionState.
    /// </summary>
    private readonly Action<CaptureDeviceItemViewModel, bool>? _pendingSelectionChanged;
    private bool _isPendingSelected;
    private bool _isPendingPrimary;
    private const string _flowText = "流向：录音输入";
    private Action<CaptureDeviceItemViewModel, double>? _windowsEndpointMasterVolumeChangeRequested;
    /// <summary>
    /// Stays null until a result with a volume arrives. Availability, the dirty check and the
    /// volume text all key off this field.
    /// </summary>
    private double? _observedWindowsEndpointMasterVolumePercent;
    /// <summary>
    /// The draft defaults to 100 before any read. It never shows as dirty meanwhile, because
    /// HasPendingWindowsEndpointMasterVolumeChange needs an observed value to compare against.
    /// </summary>
    private double _pendingWindowsEndpointMasterVolumePercent = 100;
    /// <summary>
    /// Counts overlapping native operations, so the pending flag clears only after the last one
    /// ends.
    /// </summary>
    private int _windowsEndpointMasterVolumeOperationCount;
    private bool _isWindowsEndpointMasterVolumeOperationPending;
    private string _windowsEndpointMasterVolumeStatusText = "Windows 收音设备音量尚未读取。";
    internal CaptureDeviceItemViewModel(
        ValdeNo.Core.Devices.AudioDeviceSnapshot device,
        bool isSystemDefault,
        bool isRequested,
        bool isActive,
        bool isAvailable,
        bool isPendingSelected,
        bool isPendingPrimary,
        string runtimeStatusText,
        Action<CaptureDeviceItemViewModel, bool>? pendingSelectionChanged)
    {
        Device = device ?? throw new ArgumentNullException(nameof(device));
        IsSystemDefault = isSystemDefault;
        IsRequested = isRequested;
        IsActive = isActive;
        IsAvailable = isAvailable;
        _isPendingSelected = isPendingSelected;
        _isPendingPrimary = isPendingPrimary;
        // Whitespace-only input becomes empty, which lets StatusText fall back to the
        // active-capture label.
        RuntimeStatusText = string.IsNullOrWhiteSpace(runtimeStatusText)
            ? string.Empty
            : runtimeStatusText.Trim();
        _pendingSelectionChanged = pendingSelectionChanged;
    }

    public ValdeNo.Core.Devices.AudioDeviceSnapshot Device { get; }
    public string DisplayName => Device.DisplayName;
    public string EndpointId => Device.EndpointId;
    public bool IsSystemDefault { get; }
    /// <summary>True only for the runtime/persisted selection, never for an unsaved row toggle.</summary>
    public bool IsRequested { get; }
    public bool IsActive { get; }
    public bool IsAvailable { get; }
    public string RuntimeStatusText { get; }

    /// <summary>Explicit, keyboard-focusable selection toggle for this concrete device identity.</summary>
    public bool IsPendingSelected
    {
        get => _isPendingSelected;
        set
        {
            // SetProperty returns false when the value is unchanged, so a redundant set raises
            // nothing and does not invoke the callback.
            if (!SetProperty(ref _isPendingSelected, value))
            {
                return;
            }

            // These properties are computed from the selection, so they need explicit
            // notifications.
            OnPropertyChanged(nameof(CanSetAsPendingPrimary));
            OnPropertyChanged(nameof(PrimaryActionText));
            OnPropertyChanged(nameof(StatusText));
            // The callback runs after all notifications have been raised and receives the new
            // value.
            _pendingSelectionChanged?.Invoke(this, value);
        }
    }

    /// <summary>True for the exactly one pending selected device treated as primary by the runtime.</summary>
    public bool IsPendingPrimary => _isPendingPrimary;

    /// <summary>A selected row that is not yet primary can become primary.</summary>
    public bool CanSetAsPendingPrimary => IsPendingSelected && !IsPendingPrimary;
    public string PrimaryActionText => IsPendingPrimary ? "主设备" : "设为主设备";
    public string SelectionAutomationName => $"选择收音设备 {DisplayName}";

    public string PrimaryActionAutomationName => IsPendingPrimary
        ? $"主收音设备 {DisplayName}"
        : $"将 {DisplayName} 设为主收音设备";

    public string FlowText => _flowText;

    /// <summary>
    /// Reports Windows default origin, active requested state, and pending selection state.
    /// </summary>
    public string StatusText
    {
        get
        {
            // Example: a default, requested, available, inactive row that is selected and primary
            // yields the default label, the in-use label and the primary label, joined with " · ".
            var parts = new List<string>();
            if (IsSystemDefault)
            {
                parts.Add("Windows 默认");
            }

            if (IsRequested)
            {
                parts.Add(IsAvailable ? "当前使用" : "当前使用 · 当前不可用");
            }

            // A non-empty runtime status replaces the active label instead of appearing alongside
            // it.
            if (!string.IsNullOrEmpty(RuntimeStatusText))
            {
                parts.Add(RuntimeStatusText);
            }
            else if (IsActive)
            {
                parts.Add("运行：正在收音");
            }

            if (IsPendingPrimary)
            {
                parts.Add(IsRequested ? "主设备" : "待应用主设备");
            }

            // A mismatch between the unsaved selection and the requested selection marks the row
            // as a pending add or a pending removal.
            if (IsPendingSelected != IsRequested)
            {
                parts.Add(IsPendingSelected ? "待应用：新增" : "待应用：移除");
            }

            // Requested rows already carry the unavailable note inside their in-use label, so it
            // is added here only for rows that are not requested.
            if (!IsAvailable && !IsRequested)
            {
                parts.Add("当前不可用");
            }

            // With no parts at all, the row shows the plain available label.
            return parts.Count == 0 ? "可用" : string.Join(" · ", parts);
        }
    }

    /// <summary>
    /// Owner-driven update. It raises the same notifications as the public setter but never invokes
    /// the pending-selection callback.
    /// </summary>
    internal void SetPendingSelectedFromOwner(bool value)
    {
        if (_isPendingSelected == value)
        {
            return;
        }

        _isPendingSelected = value;
        OnPropertyChanged(nameof(IsPendingSelected));
        OnPropertyChanged(nameof(CanSetAsPendingPrimary));
        OnPropertyChanged(nameof(PrimaryActionText));
        OnPropertyChanged(nameof(StatusText));
    }

    /// <summary>
    /// Both fields are assigned before any notification, so handlers never see a half-updated pair.
    /// StatusText may be raised twice when both fields change.
    /// </summary>
    internal void ApplyPendingSelectionState(bool isSelected, bool isPrimary)
    {
        var selectionChanged = _isPendingSelected != isSelected;
        var primaryChanged = _isPendingPrimary != isPrimary;
        _isPendingSelected = isSelected;
        _isPendingPrimary = isPrimary;

        if (selectionChanged)
        {
            OnPropertyChanged(nameof(IsPendingSelected));
            OnPropertyChanged(nameof(StatusText));
        }

        if (primaryChanged)
        {
            OnPropertyChanged(nameof(IsPendingPrimary));
            OnPropertyChanged(nameof(PrimaryActionAutomationName));
            OnPropertyChanged(nameof(StatusText));
        }

        if (selectionChanged || primaryChanged)
        {
            OnPropertyChanged(nameof(CanSetAsPendingPrimary));
            OnPropertyChanged(nameof(PrimaryActionText));
        }
    }

    public string AudioFormatText => "格式：" + AudioFormatDisplayText.Format(Device.Format, false);

    public string RawCaptureText => Device.RawCapture switch
    {
        ValdeNo.Core.Devices.RawCaptureState.Supported => "原始采集：已启用",
        ValdeNo.Core.Devices.RawCaptureState.Requested => "原始采集：已请求",
        ValdeNo.Core.Devices.RawCaptureState.Unsupported => "原始采集：不支持",
        _ => "原始采集：未知"
    };

    public string EnhancementsText => Device.Enhancements switch
    {
        ValdeNo.Core.Devices.DeviceProcessingState.Disabled => "增强：已禁用",
        ValdeNo.Core.Devices.DeviceProcessingState.Enabled => "增强：已启用",
        _ => "增强：未知"
    };

    /// <summary>
    /// The format "0.##" keeps up to two decimals with an invariant period, so 12.5 shows as "12.5"
    /// and 100.0 as "100".
    /// </summary>
    public string InputGainText => Device.InputGainPercent is { } gain
        ? $"输入增益：{gain.ToString("0.##", CultureInfo.InvariantCulture)}%"
        : "输入增益：未知";

    public string BluetoothText => Device.BluetoothMode switch
    {
        ValdeNo.Core.Devices.BluetoothAudioMode.ClassicHandsFree => "蓝牙：已识别 · 经典免提模式（HFP）",
        ValdeNo.Core.Devices.BluetoothAudioMode.LowEnergy => "蓝牙：已识别 · 低功耗音频（LE Audio）",
        ValdeNo.Core.Devices.BluetoothAudioMode.NotApplicable => "蓝牙：不适用",
        _ => "蓝牙：未知"
    };

    public string DeviceChainFingerprintText => $"设备链指纹（SHA-256）：{Device.Fingerprint.Value}";

    /// <summary>
    /// Last endpoint value confirmed by the managed Windows bridge. Null means no confirmed value
    /// is available for this endpoint identity.
    /// </summary>
    public double? ObservedWindowsEndpointMasterVolumePercent => _observedWindowsEndpointMasterVolumePercent;

    /// <summary>
    /// User-draft capture level for this device.
    /// </summary>
    public double WindowsEndpointMasterVolumePercent
    {
        get => _pendingWindowsEndpointMasterVolumePercent;
        set
        {
            // NaN, infinities and values outside 0–100 throw before any state changes.
            if (!double.IsFinite(value) || value is < 0 or > 100)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(value),
                    value,
                    "Windows 收音设备音量必须在 0% 到 100% 之间。");
            }

            if (SetProperty(ref _pendingWindowsEndpointMasterVolumePercent, value))
            {
                OnPropertyChanged(nameof(WindowsEndpointMasterVolumeText));
                OnPropertyChanged(nameof(HasPendingWindowsEndpointMasterVolumeChange));
                // The draft handler runs only on a real user change.
                // RestorePendingWindowsEndpointMasterVolume and ApplyWindowsEndpointMasterVolume
                // update the draft without calling it.
                _windowsEndpointMasterVolumeChangeRequested?.Invoke(this, value);
            }
        }
    }

    /// <summary>True when a confirmed endpoint volume is available.</summary>
    public bool IsWindowsEndpointMasterVolumeAvailable => _observedWindowsEndpointMasterVolumePercent is not null;

    /// <summary>One row has a pending endpoint read/write; enough to serialize native operations per endpoint.</summary>
    public bool IsWindowsEndpointMasterVolumeOperationPending => _isWindowsEndpointMasterVolumeOperationPending;

    /// <summary>
    /// Dirty only when a confirmed endpoint volume exists and the draft differs from it.
    /// </summary>
    public bool HasPendingWindowsEndpointMasterVolumeChange =>
        _observedWindowsEndpointMasterVolumePercent is double observed &&
        Math.Abs(observed - WindowsEndpointMasterVolumePercent) >= 0.01;

    public bool CanSetWindowsEndpointMasterVolume => IsAvailable && IsWindowsEndpointMasterVolumeAvailable;

    /// <summary>
    /// Without an observed value, the text shows the reading label while an operation is pending
    /// and the unavailable label otherwise. The "0" format rounds, so 42.6 shows as "43%".
    /// </summary>
    public string WindowsEndpointMasterVolumeText => !IsWindowsEndpointMasterVolumeAvailable
        ? (IsWindowsEndpointMasterVolumeOperationPending ? "读取中" : "不可用")
        : $"{WindowsEndpointMasterVolumePercent:0}%";

    public string WindowsEndpointMasterVolumeStatusText => _windowsEndpointMasterVolumeStatusText;

    /// <summary>
    /// Installs the handler that receives user slider drafts.
    /// </summary>
    internal void SetWindowsEndpointMasterVolumeChangeHandler(Action<CaptureDeviceItemViewModel, double>? changeRequested)
    {
        _windowsEndpointMasterVolumeChangeRequested = changeRequested;
    }

    /// <summary>
    /// Counts this row's outstanding native operations; the row is pending while any remain.
    /// </summary>
    internal void SetWindowsEndpointMasterVolumeOperationPending(bool isPending)
    {
        // Incrementing is checked and throws on overflow. Decrementing clamps at zero, so an
        // unmatched false cannot go negative. Example: two starts followed by one end leaves a
        // count of 1, so the row is still pending.
        _windowsEndpointMasterVolumeOperationCount = isPending
            ? checked(_windowsEndpointMasterVolumeOperationCount + 1)
            : Math.Max(0, _windowsEndpointMasterVolumeOperationCount - 1);
        var pending = _windowsEndpointMasterVolumeOperationCount > 0;
        // Dependent notifications fire only when the boolean flips, not on every count change.
        if (!SetProperty(ref _isWindowsEndpointMasterVolumeOperationPending, pending))
        {
            return;
        }

        OnPropertyChanged(nameof(CanSetWindowsEndpointMasterVolume));
        OnPropertyChanged(nameof(WindowsEndpointMasterVolumeText));
    }

    /// <summary>
    /// Applies one bridge result to this exact device row. The result must carry this row's
    /// endpoint identity.
    /// </summary>
    internal void ApplyWindowsEndpointMasterVolume(
        CaptureWindowsEndpointMasterVolumeResult result,
        bool preservePendingValue = false)
    {
        ArgumentNullException.ThrowIfNull(result);
        // The comparison is ordinal and exact. The result's identity was trimmed in its
        // constructor, so this row's EndpointId must match the trimmed text.
        if (!string.Equals(EndpointId, result.EndpointIdentity, StringComparison.Ordinal))
        {
            throw new ArgumentException(
                "Windows capture endpoint volume result belongs to another device row.",
                nameof(result));
        }

        var previousObserved = _observedWindowsEndpointMasterVolumePercent;
        _observedWindowsEndpointMasterVolumePercent = result.VolumePercent;
        // Without preservation, the draft follows the new observed value. If the result carries no
        // value, the draft reverts to the previously observed one. If there is neither, the draft
        // is left alone. With preservation, the draft is kept and compared against the new
        // observed value.
        if (!preservePendingValue)
        {
            if (result.VolumePercent is double observed)
            {
                _pendingWindowsEndpointMasterVolumePercent = observed;
            }
            else if (previousObserved is double previous)
            {
                _pendingWindowsEndpointMasterVolumePercent = previous;
            }
        }

        // The status text is replaced even for unavailable results, which is why those results
        // must still be applied to the row.
        _windowsEndpointMasterVolumeStatusText = result.StatusText;
        // Every volume-related property is raised unconditionally, because the observed value, the
        // draft and the availability may all have changed together.
        OnPropertyChanged(nameof(ObservedWindowsEndpointMasterVolumePercent));
        OnPropertyChanged(nameof(WindowsEndpointMasterVolumePercent));
        OnPropertyChanged(nameof(IsWindowsEndpointMasterVolumeAvailable));
        OnPropertyChanged(nameof(HasPendingWindowsEndpointMasterVolumeChange));
        OnPropertyChanged(nameof(CanSetWindowsEndpointMasterVolume));
        OnPropertyChanged(nameof(WindowsEndpointMasterVolumeText));
        OnPropertyChanged(nameof(WindowsEndpointMasterVolumeStatusText));
    }

    /// <summary>
    /// Restores the draft without invoking the change handler. It uses the same 0–100 finite rule
    /// as the public setter.
    /// </summary>
    internal void RestorePendingWindowsEndpointMasterVolume(double volumePercent)
    {
        if (!double.IsFinite(volumePercent) || volumePercent is < 0 or > 100)
        {
            throw new ArgumentOutOfRangeException(nameof(volumePercent));
        }

        // The public property name is passed explicitly because SetProperty is writing the backing
        // field directly.
        if (SetProperty(ref _pendingWindowsEndpointMasterVolumePercent, volumePercent, nameof(WindowsEndpointMasterVolumePercent)))
        {
            OnPropertyChanged(nameof(WindowsEndpointMasterVolumeText));
            OnPropertyChanged(nameof(HasPendingWindowsEndpointMasterVolumeChange));
        }
    }
}

/// <summary>
/// Result of one Windows capture endpoint volume read/write.
/// Successful capture endpoint volumes carry a concrete 0-100 scalar.
/// </summary>
public sealed record CaptureWindowsEndpointMasterVolumeResult
{
    private CaptureWindowsEndpointMasterVolumeResult(
        string endpointIdentity,
        bool isAvailable,
        double? volumePercent,
        string statusText)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(endpointIdentity);
        ArgumentException.ThrowIfNullOrWhiteSpace(statusText);
        // IsAvailable must match whether a volume is present, and any volume must be finite and
        // within 0–100. For example, Available with 101 throws, and a null volume marked as
        // available also throws.
        if (isAvailable != volumePercent is not null ||
            (volumePercent is double value &&
             (!double.IsFinite(value) || value is < 0 or > 100)))
        {
            throw new ArgumentException(
                "An available Windows capture endpoint volume requires one finite 0-100 value.",
                nameof(volumePercent));
        }

        // Trimming happens after the blank check, so the stored identity and status text are never
        // empty.
        EndpointIdentity = endpointIdentity.Trim();
        IsAvailable = isAvailable;
        VolumePercent = volumePercent;
        StatusText = statusText.Trim();
    }

    public string EndpointIdentity { get; }

    /// <summary>False is an explicit non-fault unavailable result; callers must still update the row.</summary>
    public bool IsAvailable { get; }
    public double? VolumePercent { get; }
    public string StatusText { get; }

    /// <summary>
    /// When no status is given, the default text rounds the volume to a whole number, so 37.4
    /// appears as 37.
    /// </summary>
    public static CaptureWindowsEndpointMasterVolumeResult Available(
        string endpointIdentity,
        double volumePercent,
        string? statusText = null) =>
        new(endpointIdentity, true, volumePercent, statusText ?? $"Windows 收音设备音量 {volumePercent:0}%。");

    /// <summary>
    /// The caller's status goes through SanitizeExternalFailure with a fixed fallback message. The
    /// constructor then trims whatever that returns and rejects a blank result.
    /// </summary>
    public static CaptureWindowsEndpointMasterVolumeResult Unavailable(
        string endpointIdentity,
        string statusText) =>
        new(
            endpointIdentity,
            false,
            null,
            AudioFailurePresentation.SanitizeExternalFailure(
                statusText,
                "Windows 收音设备音量暂时不可用，请刷新设备后重试"));
}
