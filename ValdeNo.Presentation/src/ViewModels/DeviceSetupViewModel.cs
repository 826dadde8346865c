/*
 * Holds the state behind the capture device setup view and raises property changes for it.
 * Inventory refreshes and selection changes both follow a begin, then apply-or-fail pattern. Begin
 * returns a generation or a token, and the matching apply or failure call accepts only the latest
 * one, and only while that work is still loading or in progress. Rows are rebuilt from the
 * inventory, the applied selection, the lane snapshots and the active device. Row toggles change
 * only the pending state until TryBuildPendingSelection and BeginSelectionChange turn it into a
 * request. A self-check collects live snapshots for a fixed time and produces a report.
 */
using System.Collections.Immutable;
using System.Collections.ObjectModel;
using ValdeNo.Core.Devices;
using ValdeNo.Presentation.Models;

namespace ValdeNo.Presentation.ViewModels;

/// <summary>
/// Capture device setup: the device inventory, the applied and pending endpoint selection, the
/// lifecycle of one selection change (each change carries a token so a late report of an older
/// change is ignored), persistence state and the automatic device self-check.
/// </summary>
public sealed class DeviceSetupViewModel : ObservableObject
{
    /// <summary>
    /// No timer runs here: a check ends only when some call passes a time at least this far past
    /// its start.
    /// </summary>
    public static readonly TimeSpan SelfCheckDuration = TimeSpan.FromSeconds(10);

    private readonly ObservableCollection<CaptureDeviceItemViewModel> _devices = new();
    /// <summary>
    /// Live lanes keyed by route identity; they mark rows active and supply row failure text.
    /// </summary>
    private readonly Dictionary<string, CaptureEndpointLaneSnapshot> _lanes = new(StringComparer.Ordinal);
    /// <summary>
    /// The last accepted device list; it stays in place when a refresh fails.
    /// </summary>
    private ImmutableArray<AudioDeviceSnapshot> _inventory = ImmutableArray<AudioDeviceSnapshot>.Empty;
    private AudioDeviceSnapshot? _systemDefaultDevice;
    private AudioDeviceSnapshot? _activeDevice;
    /// <summary>
    /// Numbers each refresh so that a result from an older refresh is rejected.
    /// </summary>
    private long _inventoryGeneration;
    private CaptureDeviceInventoryState _inventoryState;
    private string? _inventoryStatusText;
    /// <summary>
    /// Follows the system default until a selection is applied or restored.
    /// </summary>
    private CaptureEndpointSelectionSet _appliedSelection = CaptureEndpointSelectionSet.FollowSystemDefault();
    /// <summary>
    /// Endpoint ids ticked in rows but not yet applied; reset from the applied selection after each
    /// accepted inventory or selection outcome.
    /// </summary>
    private HashSet<string> _pendingEndpointIds = new(StringComparer.Ordinal);
    private string? _pendingPrimaryEndpointId;
    /// <summary>
    /// Identifies the latest selection change so late reports of older changes can be told apart.
    /// </summary>
    private long _selectionChangeToken;
    private bool _isSelectionChangeInProgress;
    private string? _selectionStatusText;
    /// <summary>
    /// Starts true; only a reported persistence failure makes it false.
    /// </summary>
    private bool _isSelectionPersisted = true;
    private string? _persistenceStatusText;
    private bool _isResponseRearmRecommended;
    private bool _isEventRetentionActive;
    private bool _isMonitoringSessionOpen;
    private DeviceSelfCheckState _selfCheckState;
    private DeviceSelfCheckReport? _selfCheckReport;
    /// <summary>
    /// The endpoint already checked, so the automatic check runs only once for it; cleared only by
    /// a cancel.
    /// </summary>
    private string? _selfCheckedEndpointId;
    /// <summary>
    /// Null whenever no check is running.
    /// </summary>
    private SelfCheckAccumulator? _selfCheck;

    public DeviceSetupViewModel()
    {
        Devices = new ReadOnlyObservableCollection<CaptureDeviceItemViewModel>(_devices);
    }

    public ReadOnlyObservableCollection<CaptureDeviceItemViewModel> Devices { get; }

    public CaptureDeviceInventoryState InventoryState => _inventoryState;

    public string InventoryStatusText => _inventoryStatusText ?? string.Empty;

    /// <summary>The selection the runtime uses (or is restored to); never an unsaved row toggle.</summary>
    public CaptureEndpointSelectionSet RequestedSelectionSet => _appliedSelection;

    public bool IsSelectionChangeInProgress => _isSelectionChangeInProgress;

    /// <summary>No second change starts while one is being applied or a self-check is running.</summary>
    public bool CanChangeSelection =>
        !_isSelectionChangeInProgress && _selfCheckState != DeviceSelfCheckState.Running;

    public string SelectionStatusText => _selectionStatusText ?? string.Empty;

    public bool IsSelectionPersisted => _isSelectionPersisted;

    public string PersistenceStatusText => _persistenceStatusText ?? string.Empty;

    public bool IsResponseRearmRecommended => _isResponseRearmRecommended;

    public bool IsEventRetentionActive => _isEventRetentionActive;

    public bool IsMonitoringSessionOpen => _isMonitoringSessionOpen;

    public DeviceSelfCheckState SelfCheckState => _selfCheckState;

    public DeviceSelfCheckReport? SelfCheckReport => _selfCheckReport;

    /// <summary>
    /// Completed is entered only after the report is set, which the null-forgiving access relies
    /// on.
    /// </summary>
    public string SelfCheckStatusText => _selfCheckState switch
    {
        DeviceSelfCheckState.Running when _isEventRetentionActive => "正在自检收音设备；高噪声事件照常记录。",
        DeviceSelfCheckState.Running => "正在自检收音设备…",
        DeviceSelfCheckState.Completed when _selfCheckReport is { ReceivedFirstValue: false } =>
            "自检完成：未收到任何声级数据。",
        DeviceSelfCheckState.Completed => "自检完成：" + _selfCheckReport!.QualityGradeText,
        DeviceSelfCheckState.Cancelled => "自检已取消。",
        _ => string.Empty
    };

    public long BeginInventoryRefresh()
    {
        // Wraps from long.MaxValue to 1, so the counter never overflows and never returns 0.
        _inventoryGeneration = _inventoryGeneration == long.MaxValue ? 1 : _inventoryGeneration + 1;
        _inventoryState = CaptureDeviceInventoryState.Loading;
        _inventoryStatusText = "正在读取录音设备…";
        RaiseInventoryChanged();
        return _inventoryGeneration;
    }

    public bool ApplyInventory(
        long generation,
        IEnumerable<AudioDeviceSnapshot> devices,
        AudioDeviceSnapshot? systemDefaultDevice,
        string? defaultDeviceWarning)
    {
        ArgumentNullException.ThrowIfNull(devices);
        // A result from an older refresh, or a second result for a refresh already finished, is
        // ignored; false tells the caller nothing changed.
        if (generation != _inventoryGeneration || _inventoryState != CaptureDeviceInventoryState.Loading)
        {
            return false;
        }

        // Copied once, so later changes to the caller's sequence do not reach the rows.
        _inventory = devices.ToImmutableArray();
        _systemDefaultDevice = systemDefaultDevice;
        _inventoryState = _inventory.IsEmpty
            ? CaptureDeviceInventoryState.NoDevices
            : CaptureDeviceInventoryState.Available;
        // With no devices, the no-device text replaces any default-device warning.
        _inventoryStatusText = _inventory.IsEmpty
            ? "未找到可用的录音设备。"
            : string.IsNullOrWhiteSpace(defaultDeviceWarning)
                ? null
                : "无法确定 Windows 默认录音设备；仍可直接选择设备。" + defaultDeviceWarning.Trim();
        // Pending toggles made before the refresh are discarded.
        ResetPendingToApplied();
        RebuildDevices();
        RaiseInventoryChanged();
        return true;
    }

    public bool ReportInventoryFailure(long generation, CaptureDeviceInventoryState state, string message)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(message);
        // The same generation gate as ApplyInventory; a stale failure cannot overwrite a newer
        // state.
        if (generation != _inventoryGeneration || _inventoryState != CaptureDeviceInventoryState.Loading)
        {
            return false;
        }

        // The last good device list stays visible under the failure text.
        _inventoryState = state;
        _inventoryStatusText = message.Trim();
        RaiseInventoryChanged();
        return true;
    }

    public void ApplyActiveDevice(AudioDeviceSnapshot device)
    {
        // Only changes which row is marked active; the selection and the pending state stay as
        // they are.
        _activeDevice = device ?? throw new ArgumentNullException(nameof(device));
        RebuildDevices();
    }

    public void ApplyLaneSnapshot(CaptureEndpointLaneSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        // Stopped or disposed lanes are dropped, so they no longer mark a row active or show a
        // failure.
        if (snapshot.State is CaptureEndpointLaneState.Stopped or CaptureEndpointLaneState.Disposed)
        {
            _lanes.Remove(snapshot.RouteIdentity);
        }
        else
        {
            _lanes[snapshot.RouteIdentity] = snapshot;
        }

        RebuildDevices();
    }

    /// <summary>
    /// Makes endpointId the only pending device and its primary; false when no available row has
    /// that identity.
    /// </summary>
    public bool StageSingleDeviceSelection(string endpointId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(endpointId);
        // A row whose IsAvailable is false, such as a requested device the inventory no longer
        // lists, is refused.
        if (!_devices.Any(item => item.IsAvailable && string.Equals(item.EndpointId, endpointId, StringComparison.Ordinal)))
        {
            return false;
        }

        // Replaces the whole pending set, so earlier toggles on other rows are dropped.
        _pendingEndpointIds = new HashSet<string>([endpointId], StringComparer.Ordinal);
        _pendingPrimaryEndpointId = endpointId;
        RebuildDevices();
        return true;
    }

    public bool TryBuildPendingSelection(
        out CaptureEndpointSelectionSet? selection,
        out string? validationError)
    {
        selection = null;
        // Pending state is read from the rows' IsPendingSelected, not from _pendingEndpointIds.
        var pending = _devices.Where(item => item.IsPendingSelected).ToArray();
        if (pending.Length == 0)
        {
            validationError = "请至少选择一个收音设备。";
            return false;
        }

        if (pending.Any(item => !item.IsAvailable))
        {
            validationError = "所选收音设备当前不可用。";
            return false;
        }

        try
        {
            // The pending primary is passed on only when one of the pending rows has it; otherwise
            // null is passed.
            selection = CaptureEndpointSelectionSet.ForEndpoints(
                pending.Select(item => item.Device),
                _pendingPrimaryEndpointId is { } primary && pending.Any(item => item.EndpointId == primary)
                    ? primary
                    : null);
        }
        catch (ArgumentException exception)
        {
            // The exception message becomes the validation text as it stands.
            validationError = exception.Message;
            return false;
        }

        validationError = null;
        return true;
    }

    public long BeginSelectionChange(CaptureEndpointSelectionSet selection)
    {
        ArgumentNullException.ThrowIfNull(selection);
        // Wraps to 1 at long.MaxValue, like the inventory generation.
        _selectionChangeToken = _selectionChangeToken == long.MaxValue ? 1 : _selectionChangeToken + 1;
        _isSelectionChangeInProgress = true;
        _selectionStatusText = "正在应用收音设备选择：" + selection.RequestedDeviceText;
        RaiseSelectionChanged();
        return _selectionChangeToken;
    }

    public bool CompleteSelectionChange(long token, CaptureEndpointSelectionSet selection)
    {
        ArgumentNullException.ThrowIfNull(selection);
        // A superseded change has an older token and is ignored; so is a second report for the
        // same token, because the first one cleared the in-progress flag.
        if (token != _selectionChangeToken || !_isSelectionChangeInProgress)
        {
            return false;
        }

        _isSelectionChangeInProgress = false;
        // Only an accepted completion replaces the applied selection.
        _appliedSelection = selection;
        _selectionStatusText = null;
        ResetPendingToApplied();
        RebuildDevices();
        RaiseSelectionChanged();
        return true;
    }

    public bool ReportSelectionFailure(long token, CaptureEndpointSelectionSet selection, string message)
    {
        ArgumentNullException.ThrowIfNull(selection);
        ArgumentException.ThrowIfNullOrWhiteSpace(message);
        if (token != _selectionChangeToken || !_isSelectionChangeInProgress)
        {
            return false;
        }

        // The applied selection stays; the pending rows go back to it.
        _isSelectionChangeInProgress = false;
        // The failure text remains in SelectionStatusText until the next change or restore clears
        // or replaces it.
        _selectionStatusText = message.Trim();
        ResetPendingToApplied();
        RebuildDevices();
        RaiseSelectionChanged();
        return true;
    }

    public void ReportSelectionValidationFailure(string? message)
    {
        // A null or blank message gets a generic text.
        _selectionStatusText = string.IsNullOrWhiteSpace(message)
            ? "收音设备选择无效。"
            : message.Trim();
        // Only the status text changes; the in-progress flag, the selection and the rows stay as
        // they are.
        OnPropertyChanged(nameof(SelectionStatusText));
    }

    public void RestoreAppliedSelection(CaptureEndpointSelectionSet selection, string? message)
    {
        // Sets the applied selection directly, without a token, and resets the pending rows to it.
        _appliedSelection = selection ?? throw new ArgumentNullException(nameof(selection));
        _selectionStatusText = string.IsNullOrWhiteSpace(message) ? null : message.Trim();
        ResetPendingToApplied();
        RebuildDevices();
        RaiseSelectionChanged();
    }

    public void ConfirmSelectionPersisted()
    {
        // Clears a persistence failure reported earlier.
        _isSelectionPersisted = true;
        _persistenceStatusText = null;
        OnPropertyChanged(nameof(IsSelectionPersisted));
        OnPropertyChanged(nameof(PersistenceStatusText));
    }

    public void ReportSelectionPersistenceFailure(string message)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(message);
        _isSelectionPersisted = false;
        _persistenceStatusText = message.Trim();
        OnPropertyChanged(nameof(IsSelectionPersisted));
        OnPropertyChanged(nameof(PersistenceStatusText));
    }

    /// <summary>Sound response was switched off to change the capture device; the user may re-arm it.</summary>
    public void ReportResponseClosedForCaptureChange()
    {
        SetProperty(ref _isResponseRearmRecommended, true, nameof(IsResponseRearmRecommended));
    }

    public void ClearResponseRearmRecommendation()
    {
        SetProperty(ref _isResponseRearmRecommended, false, nameof(IsResponseRearmRecommended));
    }

    public void SetEventRetentionActive(bool isActive)
    {
        // The running status text depends on this flag, so it is raised too when the flag changes.
        if (SetProperty(ref _isEventRetentionActive, isActive, nameof(IsEventRetentionActive)))
        {
            OnPropertyChanged(nameof(SelfCheckStatusText));
        }
    }

    /// <summary>A self-check needs live values, so closing the monitoring session cancels it.</summary>
    public void SetMonitoringSessionOpen(bool isOpen)
    {
        // An unchanged value does nothing; opening a session never starts a check by itself.
        if (!SetProperty(ref _isMonitoringSessionOpen, isOpen, nameof(IsMonitoringSessionOpen)))
        {
            return;
        }

        if (!isOpen)
        {
            // Cancelling also clears the checked endpoint, so the same device can be checked again
            // later.
            CancelSelfCheck();
        }
    }

    /// <summary>
    /// Starts the self-check once per newly active device; live values flow while idle too, so no
    /// monitoring session is needed. False when nothing was started.
    /// </summary>
    public bool BeginAutomaticSelfCheck(TimeSpan now)
    {
        // Refuses while a check runs, when no active device is known, or when this endpoint was
        // the last one checked; e.g. after checking A and then B, switching back to A checks A
        // again.
        if (_selfCheckState == DeviceSelfCheckState.Running ||
            _activeDevice is not { } device ||
            string.Equals(_selfCheckedEndpointId, device.EndpointId, StringComparison.Ordinal))
        {
            return false;
        }

        _selfCheckedEndpointId = device.EndpointId;
        // now comes from the caller's clock; every later call must pass times from that same
        // clock.
        _selfCheck = new SelfCheckAccumulator(now, device);
        _selfCheckReport = null;
        SetSelfCheckState(DeviceSelfCheckState.Running);
        return true;
    }

    public void ObserveLiveSnapshot(MonitoringSnapshot snapshot, TimeSpan now)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        // Snapshots that arrive while no check runs are ignored.
        if (_selfCheckState != DeviceSelfCheckState.Running || _selfCheck is not { } check)
        {
            return;
        }

        check.Observe(snapshot, now);
        // The snapshot is counted before the due check, so the one that reaches the end still
        // enters the report.
        CompleteSelfCheckIfDue(now);
    }

    /// <summary>Ends a running check once its duration has passed, even when no snapshot arrived.</summary>
    public void CompleteSelfCheckIfDue(TimeSpan now)
    {
        // E.g. a check started at 5 s completes on the first call at 15 s or later, because 10 s
        // is not less than SelfCheckDuration.
        if (_selfCheckState == DeviceSelfCheckState.Running &&
            _selfCheck is { } check &&
            now - check.StartedAt >= SelfCheckDuration)
        {
            // The report states the configured duration, not the actual elapsed time.
            _selfCheckReport = check.CreateReport(SelfCheckDuration);
            _selfCheck = null;
            SetSelfCheckState(DeviceSelfCheckState.Completed);
        }
    }

    public void CancelSelfCheck()
    {
        // A completed or already cancelled check stays in its state.
        if (_selfCheckState != DeviceSelfCheckState.Running)
        {
            return;
        }

        _selfCheck = null;
        // A cancelled check may run again for the same device.
        _selfCheckedEndpointId = null;
        SetSelfCheckState(DeviceSelfCheckState.Cancelled);
    }

    private void SetSelfCheckState(DeviceSelfCheckState state)
    {
        // CanChangeSelection depends on the Running state, so it is raised with every state
        // change.
        _selfCheckState = state;
        OnPropertyChanged(nameof(SelfCheckState));
        OnPropertyChanged(nameof(SelfCheckReport));
        OnPropertyChanged(nameof(SelfCheckStatusText));
        OnPropertyChanged(nameof(CanChangeSelection));
    }

    private void ResetPendingToApplied()
    {
        // Following the default means the pending set is just the default device, or empty when no
        // default is known.
        if (_appliedSelection.FollowsSystemDefault)
        {
            _pendingEndpointIds = _systemDefaultDevice is { } systemDefault
                ? new HashSet<string>([systemDefault.EndpointId], StringComparer.Ordinal)
                : new HashSet<string>(StringComparer.Ordinal);
            _pendingPrimaryEndpointId = _systemDefaultDevice?.EndpointId;
            return;
        }

        // An explicit selection copies its endpoints and its primary into the pending state.
        _pendingEndpointIds = _appliedSelection.SelectedDevices
            .Select(device => device.EndpointId)
            .ToHashSet(StringComparer.Ordinal);
        _pendingPrimaryEndpointId = _appliedSelection.PrimaryEndpointIdentity;
    }

    /// <summary>
    /// Under follow-default, only the current system default row counts as requested.
    /// </summary>
    private bool IsRequested(string endpointId) => _appliedSelection.FollowsSystemDefault
        ? string.Equals(_systemDefaultDevice?.EndpointId, endpointId, StringComparison.Ordinal)
        : _appliedSelection.ContainsEndpoint(endpointId);

    /// <summary>
    /// Rows are rebuilt as a whole: every listed device, then requested devices the inventory no
    /// longer holds (shown as unavailable).
    /// </summary>
    private void RebuildDevices()
    {
        // Inventory rows come first in inventory order; when the inventory repeats an endpoint,
        // only the first copy is kept.
        var rows = new List<CaptureDeviceItemViewModel>();
        var listed = new HashSet<string>(StringComparer.Ordinal);
        foreach (AudioDeviceSnapshot device in _inventory)
        {
            if (listed.Add(device.EndpointId))
            {
                rows.Add(CreateRow(device, isAvailable: true));
            }
        }

        // Requested devices the inventory no longer lists keep a row, marked unavailable, so the
        // user still sees them.
        foreach (AudioDeviceSnapshot device in _appliedSelection.SelectedDevices)
        {
            if (listed.Add(device.EndpointId))
            {
                rows.Add(CreateRow(device, isAvailable: false));
            }
        }

        // The collection is refilled in place, so views bound to Devices see a reset and then one
        // add per row.
        _devices.Clear();
        foreach (CaptureDeviceItemViewModel row in rows)
        {
            _devices.Add(row);
        }

        OnPropertyChanged(nameof(Devices));
    }

    private CaptureDeviceItemViewModel CreateRow(AudioDeviceSnapshot device, bool isAvailable)
    {
        string endpointId = device.EndpointId;
        // A lane matches by its active device's endpoint, or by its requested identity while it
        // has no active device; the first match wins.
        CaptureEndpointLaneSnapshot? lane = _lanes.Values.FirstOrDefault(candidate =>
            string.Equals(candidate.ActiveDevice?.EndpointId ?? candidate.RequestedEndpointIdentity, endpointId, StringComparison.Ordinal));
        // A row is active when its matching lane is available or when it is the device last
        // reported active.
        bool isActive = lane?.IsAvailable == true ||
            string.Equals(_activeDevice?.EndpointId, endpointId, StringComparison.Ordinal);
        return new CaptureDeviceItemViewModel(
            device,
            string.Equals(_systemDefaultDevice?.EndpointId, endpointId, StringComparison.Ordinal),
            IsRequested(endpointId),
            isActive,
            isAvailable,
            _pendingEndpointIds.Contains(endpointId),
            string.Equals(_pendingPrimaryEndpointId, endpointId, StringComparison.Ordinal),
            lane?.FailureText ?? string.Empty,
            OnPendingSelectionChanged);
    }

    /// <summary>
    /// Row callback for a toggle; it updates only the pending state and does not rebuild the rows.
    /// </summary>
    private void OnPendingSelectionChanged(CaptureDeviceItemViewModel item, bool isSelected)
    {
        if (isSelected)
        {
            _pendingEndpointIds.Add(item.EndpointId);
            // The first device ticked becomes primary when no primary is set.
            _pendingPrimaryEndpointId ??= item.EndpointId;
        }
        else
        {
            _pendingEndpointIds.Remove(item.EndpointId);
            if (string.Equals(_pendingPrimaryEndpointId, item.EndpointId, StringComparison.Ordinal))
            {
                // Unticking the primary promotes whichever id the hash set yields first, which is
                // not a defined order, or null when none remain.
                _pendingPrimaryEndpointId = _pendingEndpointIds.FirstOrDefault();
            }
        }
    }

    private void RaiseInventoryChanged()
    {
        OnPropertyChanged(nameof(InventoryState));
        OnPropertyChanged(nameof(InventoryStatusText));
    }

    private void RaiseSelectionChanged()
    {
        OnPropertyChanged(nameof(RequestedSelectionSet));
        OnPropertyChanged(nameof(IsSelectionChangeInProgress));
        OnPropertyChanged(nameof(CanChangeSelection));
        OnPropertyChanged(nameof(SelectionStatusText));
    }

    /// <summary>Collects what the live snapshots of one self-check show.</summary>
    private sealed class SelfCheckAccumulator(TimeSpan startedAt, AudioDeviceSnapshot device)
    {
        /// <summary>
        /// Null before the first snapshot, so the first step counts as zero.
        /// </summary>
        private TimeSpan? _lastObservedAt;
        private TimeSpan? _firstValueAt;
        private TimeSpan _validDuration;
        private TimeSpan _unavailableDuration;
        /// <summary>
        /// The current run of snapshots without a value; unlike the name suggests, it does not
        /// measure quiet audio.
        /// </summary>
        private TimeSpan _currentSilence;
        private TimeSpan _longestSilence;
        /// <summary>
        /// Clipping and dropped frames are counted on rising edges, not per snapshot.
        /// </summary>
        private int _clippingIncidents;
        private int _droppedFrameIncidents;
        private int _reconnects;
        private bool _wasClipping;
        private bool _wasDropping;
        private bool _wasUnavailable;
        private MonitoringSnapshot? _last;

        public TimeSpan StartedAt { get; } = startedAt;

        public void Observe(MonitoringSnapshot snapshot, TimeSpan now)
        {
            // A value needs both the Available state and a dBA reading.
            bool hasValue = snapshot.InputState == AudioInputState.Available && snapshot.CurrentDba is not null;
            if (hasValue && _firstValueAt is null)
            {
                _firstValueAt = now;
            }

            // The time since the previous observation is counted in the state just seen.
            TimeSpan step = _lastObservedAt is { } previous && now > previous ? now - previous : TimeSpan.Zero;
            // Each step is credited to the state just seen; e.g. snapshots at 0 s (none), 2 s
            // (value), 5 s (none) and 6 s (none) give 2 s valid, 4 s unavailable and a longest
            // silence of 4 s; a clock that goes backwards adds nothing.
            if (hasValue)
            {
                _validDuration += step;
                _currentSilence = TimeSpan.Zero;
            }
            else
            {
                _unavailableDuration += step;
                _currentSilence += step;
                _longestSilence = _currentSilence > _longestSilence ? _currentSilence : _longestSilence;
            }

            // E.g. three clipping snapshots in a row count as one incident.
            if (snapshot.HasClippingOrInvalidSamples && !_wasClipping)
            {
                _clippingIncidents++;
            }

            bool dropping = snapshot.InputState == AudioInputState.DroppedFrames;
            if (dropping && !_wasDropping)
            {
                _droppedFrameIncidents++;
            }

            bool unavailable = snapshot.InputState is AudioInputState.DeviceDisconnected
                or AudioInputState.InputStreamFailed or AudioInputState.NoRecordingDevice;
            // A reconnect needs the previous snapshot to be in one of the three unavailable
            // states; DroppedFrames between them resets that, so Disconnected, DroppedFrames,
            // Available counts none.
            if (_wasUnavailable && snapshot.InputState == AudioInputState.Available)
            {
                _reconnects++;
            }

            _wasClipping = snapshot.HasClippingOrInvalidSamples;
            _wasDropping = dropping;
            _wasUnavailable = unavailable;
            _lastObservedAt = now;
            // Kept for the format quality text and the diagnostics, which come only from the last
            // snapshot.
            _last = snapshot;
        }

        public DeviceSelfCheckReport CreateReport(TimeSpan requestedDuration)
        {
            var diagnostics = _last?.InputDiagnostics;
            // No value at all gives 不可用; any clipping, dropped-frame or reconnect incident turns
            // an otherwise good check into 受限.
            string qualityGradeText = _firstValueAt is null
                ? "不可用"
                : _clippingIncidents == 0 && _droppedFrameIncidents == 0 && _reconnects == 0
                    ? "良好"
                    : "受限";
            var report = new DeviceSelfCheckReport(
                requestedDuration,
                _firstValueAt is { } first ? first - StartedAt : TimeSpan.Zero,
                _firstValueAt is not null,
                _validDuration,
                _unavailableDuration,
                _longestSilence,
                _clippingIncidents,
                _droppedFrameIncidents,
                _reconnects,
                AudioFormatDisplayText.Format(device.Format, false),
                qualityGradeText,
                _last?.InputQualityText ?? string.Empty);
            // Diagnostic fields come from the last snapshot alone and are not combined over the
            // check; without diagnostics they remain as the constructor set them.
            return diagnostics is null
                ? report
                : report with
                {
                    EffectiveBandwidthStatus = diagnostics.EffectiveBandwidthStatus,
                    AgcPumpingStatus = diagnostics.AgcPumpingStatus,
                    SignalToNoiseStatus = diagnostics.SignalToNoiseStatus,
                    SignalToNoiseDecibels = diagnostics.SignalToNoiseDecibels,
                    CallbackAnalysisLatencyStatus = diagnostics.CallbackAnalysisLatencyStatus,
                    MaximumCallbackAnalysisLatency = diagnostics.CallbackAnalysisLatency,
                    CaptureOverflowStatus = diagnostics.CaptureOverflowStatus,
                    SensitivityMetadataStatus = diagnostics.SensitivityMetadataStatus,
                    SensitivityInDbfs2 = diagnostics.SensitivityInDbfs2,
                    RawCaptureMetadataStatus = diagnostics.RawCaptureMetadataStatus
                };
        }
    }
}
