/*
 * Holds view-model state for playback-device rows, plus the records that carry the device catalog,
 * test playback results and output confirmations. Each device row keeps a pending selection the UI
 * may change apart from the applied membership, which only internal code sets through
 * ApplySelectionState. It likewise keeps a pending Windows endpoint master volume apart from the
 * last observed value, which ApplyWindowsEndpointMasterVolume supplies. User edits to pending
 * selection or volume are forwarded to optional callbacks, while internal updates write the
 * backing fields directly so those callbacks do not fire. A counter tracks overlapping volume
 * operations so the pending-operation flag stays set until every one has ended.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ValdeNo.Core.SoundResponse;

namespace ValdeNo.Presentation.ViewModels;

public sealed class SoundResponseOutputDeviceOption : ObservableObject
{
    /// <summary>
    /// Invoked only from the IsPendingSelected setter; the public constructor passes null, so only
    /// rows built through the internal constructor report user selection changes.
    /// </summary>
    private readonly Action<SoundResponseOutputDeviceOption, bool>? _pendingSelectionChanged;
    private bool _isPendingSelected;
    private bool _isApplied;
    private bool _isTestPlaybackPending;
    private string _testPlaybackStatusText = string.Empty;
    /// <summary>
    /// Replaced through SetWindowsEndpointMasterVolumeChangeHandler and invoked only from the
    /// WindowsEndpointMasterVolumePercent setter.
    /// </summary>
    private Action<SoundResponseOutputDeviceOption, double>? _windowsEndpointMasterVolumeChangeRequested;
    /// <summary>
    /// Null means no control value has been observed; availability, the pending-change check and
    /// the created result all branch on this.
    /// </summary>
    private double? _observedWindowsEndpointMasterVolumePercent;
    /// <summary>
    /// Starts at 100 until an observed volume seeds it.
    /// </summary>
    private double _pendingWindowsEndpointMasterVolumePercent = 100;
    private bool _isWindowsEndpointMasterVolumeOperationPending;
    /// <summary>
    /// Counts overlapping volume operations; the pending flag below is derived from this count
    /// being above zero.
    /// </summary>
    private int _windowsEndpointMasterVolumeOperationCount;
    private string _windowsEndpointMasterVolumeStatusText = "尚未读取 Windows 设备主音量。";

    public SoundResponseOutputDeviceOption(
        string endpointIdentity,
        string displayName,
        bool isWindowsDefault,
        string formatText,
        bool isAvailable = true)
        : this(endpointIdentity, displayName, isWindowsDefault, formatText, isAvailable, pendingSelectionChanged: null)
    {
    }

    internal SoundResponseOutputDeviceOption(
        string endpointIdentity,
        string displayName,
        bool isWindowsDefault,
        string formatText,
        bool isAvailable,
        Action<SoundResponseOutputDeviceOption, bool>? pendingSelectionChanged)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(endpointIdentity);
        ArgumentException.ThrowIfNullOrWhiteSpace(displayName);
        // Trimmed after the whitespace check; ApplyWindowsEndpointMasterVolume compares results
        // ordinally against this trimmed value, so a result carrying untrimmed text is rejected.
        EndpointIdentity = endpointIdentity.Trim();
        DisplayName = displayName.Trim();
        IsWindowsDefault = isWindowsDefault;
        FormatText = formatText?.Trim() ?? string.Empty;
        IsAvailable = isAvailable;
        _pendingSelectionChanged = pendingSelectionChanged;
    }

    public string EndpointIdentity { get; }

    public string DisplayName { get; }

    public bool IsWindowsDefault { get; }

    public string FormatText { get; }

    public bool IsAvailable { get; }

    /// <summary>Desired global-output membership. The UI may change this before it is applied.</summary>
    public bool IsPendingSelected
    {
        get => _isPendingSelected;
        set
        {
            // SetProperty returns false when the value is unchanged, so repeating the same
            // assignment neither calls the callback nor refreshes StatusText.
            if (!SetProperty(ref _isPendingSelected, value))
            {
                return;
            }

            // The field is already updated when the callback runs, so a handler that reads
            // IsPendingSelected sees the new value.
            _pendingSelectionChanged?.Invoke(this, value);
            OnPropertyChanged(nameof(StatusText));
        }
    }

    /// <summary>Membership confirmed by advanced routing and runtime reconfiguration. Presentation cannot set it.</summary>
    public bool IsApplied => _isApplied;

    public string StatusText
    {
        get
        {
            // Example: a Windows default device that is applied and available, with pending
            // selection cleared, yields "Windows 默认 · 当前使用 · 待应用：移除"; a non-default, unapplied,
            // available row with no pending difference has no parts and yields "可用".
            var parts = new List<string>();
            if (IsWindowsDefault)
            {
                parts.Add("Windows 默认");
            }

            if (IsApplied)
            {
                parts.Add(IsAvailable ? "当前使用" : "当前使用 · 设备不可用");
            }
            else if (!IsAvailable)
            {
                parts.Add("当前不可用");
            }

            // A pending add or remove is shown only while the desired membership differs from the
            // confirmed one.
            if (IsPendingSelected != IsApplied)
            {
                parts.Add(IsPendingSelected ? "待应用：新增" : "待应用：移除");
            }

            return parts.Count == 0 ? "可用" : string.Join(" · ", parts);
        }
    }

    public string SelectionAutomationName => $"选择播放设备 {DisplayName}";

    public bool IsTestPlaybackPending => _isTestPlaybackPending;

    public bool HasTestPlaybackStatus => _testPlaybackStatusText.Length > 0;

    public string TestPlaybackStatusText => _testPlaybackStatusText;

    internal void ApplyTestPlaybackState(bool isPending, string statusText)
    {
        _isTestPlaybackPending = isPending;
        // A null or blank status becomes empty, which makes HasTestPlaybackStatus false.
        _testPlaybackStatusText = statusText?.Trim() ?? string.Empty;
        OnPropertyChanged(nameof(IsTestPlaybackPending));
        OnPropertyChanged(nameof(HasTestPlaybackStatus));
        OnPropertyChanged(nameof(TestPlaybackStatusText));
    }

    /// <summary>
    /// Writes both fields directly instead of through the IsPendingSelected setter, so the
    /// selection callback does not fire, and raises notifications only after both fields hold their
    /// new values so StatusText is read consistently.
    /// </summary>
    internal void ApplySelectionState(bool isApplied, bool isPendingSelected)
    {
        var appliedChanged = _isApplied != isApplied;
        _isApplied = isApplied;

        var pendingChanged = _isPendingSelected != isPendingSelected;
        _isPendingSelected = isPendingSelected;

        if (appliedChanged)
        {
            OnPropertyChanged(nameof(IsApplied));
        }

        if (pendingChanged)
        {
            OnPropertyChanged(nameof(IsPendingSelected));
        }

        if (appliedChanged || pendingChanged)
        {
            OnPropertyChanged(nameof(StatusText));
        }
    }

    /// <summary>
    /// Chains to the public constructor, so this row has no selection callback, then seeds both
    /// observed and pending volume from the result; a result for another endpoint identity throws.
    /// </summary>
    public SoundResponseOutputDeviceOption(
        string endpointIdentity,
        string displayName,
        bool isWindowsDefault,
        string formatText,
        bool isAvailable,
        SoundResponseWindowsEndpointMasterVolumeResult windowsEndpointMasterVolume)
        : this(endpointIdentity, displayName, isWindowsDefault, formatText, isAvailable)
    {
        ApplyWindowsEndpointMasterVolume(windowsEndpointMasterVolume, preservePendingValue: false);
    }

    /// <summary>Windows endpoint suffix presented in the row. Null means no observed control value.</summary>
    public double? ObservedWindowsEndpointMasterVolumePercent => _observedWindowsEndpointMasterVolumePercent;

    public double WindowsEndpointMasterVolumePercent
    {
        get => _pendingWindowsEndpointMasterVolumePercent;
        set
        {
            // Rejects NaN, infinities and values outside 0–100 before anything is stored or any
            // notification is raised.
            if (!double.IsFinite(value) || value is < 0 or > 100)
            {
                throw new ArgumentOutOfRangeException(nameof(value), value, "Windows 设备主音量必须在 0% 到 100% 之间。");
            }

            if (!SetProperty(ref _pendingWindowsEndpointMasterVolumePercent, value))
            {
                return;
            }

            OnPropertyChanged(nameof(WindowsEndpointMasterVolumeText));
            OnPropertyChanged(nameof(HasPendingWindowsEndpointMasterVolumeChange));
            // The callback runs last, after bindings have been told about the new value.
            _windowsEndpointMasterVolumeChangeRequested?.Invoke(this, value);
        }
    }

    public bool IsWindowsEndpointMasterVolumeAvailable => _observedWindowsEndpointMasterVolumePercent.HasValue;

    public bool IsWindowsEndpointMasterVolumeOperationPending => _isWindowsEndpointMasterVolumeOperationPending;

    /// <summary>True when page-current pending state differs from the row-observed control value.</summary>
    public bool HasPendingWindowsEndpointMasterVolumeChange => _observedWindowsEndpointMasterVolumePercent.HasValue &&
                                                               Math.Abs(_observedWindowsEndpointMasterVolumePercent.Value - WindowsEndpointMasterVolumePercent) >= 0.01;

    /// <summary>
    /// Stays true during an operation even if the observed value has gone null, provided the device
    /// itself is available.
    /// </summary>
    public bool CanSetWindowsEndpointMasterVolume => IsAvailable &&
                                                     (IsWindowsEndpointMasterVolumeAvailable ||
                                                      IsWindowsEndpointMasterVolumeOperationPending);

    /// <summary>
    /// Formats without decimals, so a pending 37.6 shows as "38%".
    /// </summary>
    public string WindowsEndpointMasterVolumeText => IsWindowsEndpointMasterVolumeAvailable || IsWindowsEndpointMasterVolumeOperationPending
        ? $"{WindowsEndpointMasterVolumePercent:0}%"
        : "不可用";

    public string WindowsEndpointMasterVolumeStatusText => _windowsEndpointMasterVolumeStatusText;

    /// <summary>
    /// With preservePendingValue false, the pending volume follows the new observation. If the new
    /// result has no volume, pending falls back to the previous observation, and it is left
    /// unchanged when both are null. With true, only the observed value and status change, so
    /// HasPendingWindowsEndpointMasterVolumeChange can flip.
    /// </summary>
    internal void ApplyWindowsEndpointMasterVolume(
        SoundResponseWindowsEndpointMasterVolumeResult result,
        bool preservePendingValue = false)
    {
        ArgumentNullException.ThrowIfNull(result);
        if (!string.Equals(EndpointIdentity, result.EndpointIdentity, StringComparison.Ordinal))
        {
            throw new ArgumentException("Windows endpoint master-volume result does not belong to this playback-device row.", nameof(result));
        }

        var previousObservedVolume = _observedWindowsEndpointMasterVolumePercent;
        _observedWindowsEndpointMasterVolumePercent = result.VolumePercent;
        // Example: previous observed 40, result volume null, preservePendingValue false: this
        // branch is skipped and the next sets pending to 40.
        if (!preservePendingValue && result.VolumePercent is { } volumePercent)
        {
            _pendingWindowsEndpointMasterVolumePercent = volumePercent;
        }
        else if (!preservePendingValue && previousObservedVolume is { } observedVolume)
        {
            _pendingWindowsEndpointMasterVolumePercent = observedVolume;
        }

        _windowsEndpointMasterVolumeStatusText = result.StatusText;
        OnPropertyChanged(nameof(ObservedWindowsEndpointMasterVolumePercent));
        OnPropertyChanged(nameof(WindowsEndpointMasterVolumePercent));
        OnPropertyChanged(nameof(IsWindowsEndpointMasterVolumeAvailable));
        OnPropertyChanged(nameof(HasPendingWindowsEndpointMasterVolumeChange));
        OnPropertyChanged(nameof(CanSetWindowsEndpointMasterVolume));
        OnPropertyChanged(nameof(WindowsEndpointMasterVolumeText));
        OnPropertyChanged(nameof(WindowsEndpointMasterVolumeStatusText));
    }

    /// <summary>
    /// Uses SetProperty on the field rather than the public setter, so the change callback is not
    /// invoked, while bindings are still notified under the WindowsEndpointMasterVolumePercent
    /// name.
    /// </summary>
    internal void RestorePendingWindowsEndpointMasterVolume(double volumePercent)
    {
        if (!double.IsFinite(volumePercent) || volumePercent is < 0 or > 100)
        {
            throw new ArgumentOutOfRangeException(nameof(volumePercent));
        }

        if (SetProperty(ref _pendingWindowsEndpointMasterVolumePercent, volumePercent, nameof(WindowsEndpointMasterVolumePercent)))
        {
            OnPropertyChanged(nameof(WindowsEndpointMasterVolumeText));
            OnPropertyChanged(nameof(HasPendingWindowsEndpointMasterVolumeChange));
        }
    }

    internal void SetWindowsEndpointMasterVolumeChangeHandler(Action<SoundResponseOutputDeviceOption, double>? changeRequested)
    {
        _windowsEndpointMasterVolumeChangeRequested = changeRequested;
    }

    /// <summary>
    /// Rebuilds a result from the observed value and current status text only; the pending value is
    /// not carried.
    /// </summary>
    internal SoundResponseWindowsEndpointMasterVolumeResult CreateWindowsEndpointMasterVolumeResult()
    {
        return _observedWindowsEndpointMasterVolumePercent is { } volumePercent
            ? SoundResponseWindowsEndpointMasterVolumeResult.Available(
                EndpointIdentity,
                volumePercent,
                WindowsEndpointMasterVolumeStatusText)
            : SoundResponseWindowsEndpointMasterVolumeResult.Unavailable(
                EndpointIdentity,
                WindowsEndpointMasterVolumeStatusText);
    }

    internal void SetWindowsEndpointMasterVolumeOperationPending(bool isPending)
    {
        // Example: two begin calls bring the count to 2, and one end leaves 1 with the flag still
        // true; the second end reaches 0 and clears it. Extra end calls are clamped at 0, and
        // checked arithmetic throws OverflowException past int.MaxValue.
        _windowsEndpointMasterVolumeOperationCount = isPending
            ? checked(_windowsEndpointMasterVolumeOperationCount + 1)
            : Math.Max(0, _windowsEndpointMasterVolumeOperationCount - 1);
        // The dependent properties are refreshed only when the flag actually flips.
        if (!SetProperty(
                ref _isWindowsEndpointMasterVolumeOperationPending,
                _windowsEndpointMasterVolumeOperationCount > 0,
                nameof(IsWindowsEndpointMasterVolumeOperationPending)))
        {
            return;
        }

        OnPropertyChanged(nameof(CanSetWindowsEndpointMasterVolume));
        OnPropertyChanged(nameof(WindowsEndpointMasterVolumeText));
    }
}

public sealed record SoundResponseOutputDeviceTestPlaybackResult(bool Succeeded, string StatusText)
{
    /// <summary>
    /// Blank input falls back to a fixed success message; other text is trimmed.
    /// </summary>
    public static SoundResponseOutputDeviceTestPlaybackResult Success(string statusText)
        => new(
            true,
            string.IsNullOrWhiteSpace(statusText)
                ? "播放设备已接受测试音。"
                : statusText.Trim());

    /// <summary>
    /// The caller's text goes through SanitizeExternalFailure together with a fixed fallback
    /// message.
    /// </summary>
    public static SoundResponseOutputDeviceTestPlaybackResult Failure(string statusText)
        => new(
            false,
            AudioFailurePresentation.SanitizeExternalFailure(
                statusText,
                "测试播放失败，请检查播放设备连接、Windows 音量和设备占用后重试"));
}

/// <summary>Windows default endpoint, the readiness-qualified enabled endpoint(s), their named snapshots, and presentation-owned availability text.</summary>
public sealed record SoundResponseOutputDeviceCatalogResult(
    bool IsAvailable,
    IReadOnlyList<SoundResponseOutputDeviceOption> Endpoints,
    string GlobalEndpointIdentity,
    string StatusText)
{
    /// <summary>
    /// Defaults to 1 when the producer does not set it.
    /// </summary>
    public double DefaultApplicationVolume { get; init; } = 1;

    /// <summary>
    /// Defaults to an empty array rather than null.
    /// </summary>
    public IReadOnlyList<string> GlobalEndpointIdentities { get; init; } =
        Array.Empty<string>();

    /// <summary>
    /// Stays null unless an initializer sets it.
    /// </summary>
    public bool? FollowsWindowsDefault { get; init; }

    public SoundResponseGlobalOutputSelectionMode? GlobalSelectionMode { get; init; }
}

public sealed record SoundResponseOutputConfirmationResult
{
    /// <summary>
    /// Chains to the set constructor, then overwrites ResolvedEndpointIdentity and ActualFallback
    /// with the passed values, so the resolved identity can differ from the confirmation's own
    /// identity.
    /// </summary>
    public SoundResponseOutputConfirmationResult(
        SoundResponseConfirmedEndpoint confirmation,
        string resolvedEndpointIdentity,
        SoundResponseEndpointFallbackPolicy actualFallback,
        string statusText)
        : this(SoundResponseConfirmedEndpointSet.FromSingle(confirmation), statusText)
    {
        ResolvedEndpointIdentity = resolvedEndpointIdentity;
        ActualFallback = actualFallback;
    }

    public SoundResponseOutputConfirmationResult(
        SoundResponseConfirmedEndpointSet confirmations,
        string statusText)
    {
        ArgumentNullException.ThrowIfNull(confirmations);
        ArgumentException.ThrowIfNullOrWhiteSpace(statusText);
        Confirmations = confirmations;
        // Confirmations must hold at least one endpoint, because both Confirmation and
        // ResolvedEndpointIdentity read index 0.
        Confirmation = confirmations.Endpoints[0];
        ResolvedEndpointIdentities = confirmations.Endpoints.Select(endpoint => endpoint.EndpointIdentity).ToArray();
        ResolvedEndpointIdentity = ResolvedEndpointIdentities[0];
        // The set-based constructor always reports PreferredOnly; only the single-endpoint
        // constructor replaces it.
        ActualFallback = SoundResponseEndpointFallbackPolicy.PreferredOnly;
        // Trimmed after the null-or-whitespace check, so the stored text is never blank.
        StatusText = statusText.Trim();
    }

    public SoundResponseConfirmedEndpointSet Confirmations { get; }

    public SoundResponseConfirmedEndpoint Confirmation { get; }

    public IReadOnlyList<string> ResolvedEndpointIdentities { get; }

    public string ResolvedEndpointIdentity { get; }

    public SoundResponseEndpointFallbackPolicy ActualFallback { get; }

    public string StatusText { get; }
}
