/*
 * Keeps two sets of endpoint identities: the applied set, taken from the port's catalog on refresh
 * and replaced only after SelectGlobalEndpointsAsync returns, and the pending set, edited through
 * each row's selection callback. RefreshAsync rebuilds the rows and resets pending to match
 * applied. The apply command sends a snapshot of pending and, on success, rewrites every row's
 * applied and pending flags. Each change to either set or to the apply flag raises the count, the
 * can-apply property and the command's can-execute state together. Test tones and rule
 * confirmation go straight to their collaborators, and FlushPendingAsync waits out a running
 * apply.
 */
using System.Collections.ObjectModel;
using ValdeNo.Core.SoundResponse;

namespace ValdeNo.Presentation.ViewModels;

/// <summary>
/// Playback-device section of the sound-response panel: the endpoints the configuration port
/// reports, which of them are pending for the global playback route, and applying that set. At
/// least one endpoint must stay selected; the last confirmed route stays in force until an apply
/// succeeds.
/// </summary>
public sealed class SoundResponseOutputDevicesViewModel : ObservableObject
{
    private readonly ISoundResponseOutputDeviceConfigurationPort _port;
    private readonly ISoundResponseOutputDeviceTestPlayer? _testPlayer;
    private readonly ObservableCollection<SoundResponseOutputDeviceOption> _devices = new();
    /// <summary>
    /// Both sets compare identities ordinally, so identities differing only in case count as
    /// different endpoints.
    /// </summary>
    private readonly HashSet<string> _pending = new(StringComparer.Ordinal);
    private HashSet<string> _applied = new(StringComparer.Ordinal);
    private bool _isApplying;
    private string _statusText = string.Empty;

    public SoundResponseOutputDevicesViewModel(
        ISoundResponseOutputDeviceConfigurationPort port,
        ISoundResponseOutputDeviceTestPlayer? testPlayer = null)
    {
        _port = port ?? throw new ArgumentNullException(nameof(port));
        _testPlayer = testPlayer;
        Devices = new ReadOnlyObservableCollection<SoundResponseOutputDeviceOption>(_devices);
        // The command discards the apply task; ApplySelectedEndpointsAsync catches its own
        // failures and reports them through StatusText.
        ApplySelectedEndpointsCommand = new RelayCommand(
            () => _ = ApplySelectedEndpointsAsync(),
            () => CanApplySelectedEndpoints);
    }

    public ReadOnlyObservableCollection<SoundResponseOutputDeviceOption> Devices { get; }

    public int PendingSelectedEndpointCount => _pending.Count;

    /// <summary>A non-empty pending set that differs from the applied one, with no apply running.</summary>
    public bool CanApplySelectedEndpoints =>
        !_isApplying && _pending.Count > 0 && !_pending.SetEquals(_applied);

    public string StatusText => _statusText;

    public RelayCommand ApplySelectedEndpointsCommand { get; }

    public async Task RefreshAsync(CancellationToken cancellationToken = default)
    {
        SoundResponseOutputDeviceCatalogResult catalog = await _port.RefreshAsync(cancellationToken).ConfigureAwait(true);
        // The list form wins when it has entries; otherwise a single non-blank identity, say "A",
        // becomes the set {"A"}, and a blank one gives an empty set.
        IReadOnlyList<string> applied = catalog.GlobalEndpointIdentities.Count > 0
            ? catalog.GlobalEndpointIdentities
            : string.IsNullOrWhiteSpace(catalog.GlobalEndpointIdentity) ? [] : [catalog.GlobalEndpointIdentity];
        _applied = applied.ToHashSet(StringComparer.Ordinal);
        // Pending is reset to equal applied, so CanApplySelectedEndpoints is false right after a
        // refresh until the user changes a row.
        _pending.Clear();
        _pending.UnionWith(_applied);
        _devices.Clear();
        foreach (SoundResponseOutputDeviceOption endpoint in catalog.Endpoints)
        {
            var row = new SoundResponseOutputDeviceOption(
                endpoint.EndpointIdentity,
                endpoint.DisplayName,
                endpoint.IsWindowsDefault,
                endpoint.FormatText,
                endpoint.IsAvailable,
                OnPendingSelectionChanged);
            bool isApplied = _applied.Contains(row.EndpointIdentity);
            // A freshly loaded row is selected exactly when it is applied.
            row.ApplySelectionState(isApplied, isApplied);
            _devices.Add(row);
        }

        SetStatus(catalog.StatusText);
        RaiseSelectionChanged();
    }

    public ValueTask<SoundResponseOutputConfirmationResult> ConfirmRuleOutputAsync(
        SoundResponseActionDefinition action,
        CancellationToken cancellationToken = default) =>
        _port.ConfirmRuleOutputAsync(action, cancellationToken);

    /// <summary>Plays the test tone on one row's endpoint; a row already testing is left alone.</summary>
    public async Task PlayTestToneAsync(
        SoundResponseOutputDeviceOption device,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(device);
        // With no test player injected, the call does nothing.
        if (_testPlayer is null || device.IsTestPlaybackPending)
        {
            return;
        }

        device.ApplyTestPlaybackState(true, "正在播放测试音…");
        try
        {
            SoundResponseOutputDeviceTestPlaybackResult result = await _testPlayer
                .PlayTestToneAsync(device.EndpointIdentity, cancellationToken)
                .ConfigureAwait(true);
            device.ApplyTestPlaybackState(false, result.StatusText);
        }
        catch (Exception exception)
        {
            device.ApplyTestPlaybackState(false, AudioFailurePresentation.Describe(exception, "测试音未播放，请重试") + "。");
        }
    }

    public void ReportSelectionValidationFailure(string message)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(message);
        SetStatus(message.Trim());
    }

    /// <summary>Nothing is left to save once no apply is running.</summary>
    public async Task FlushPendingAsync(CancellationToken cancellationToken = default)
    {
        // Polls every 20 ms until the running apply clears its flag; cancellation ends the wait by
        // throwing.
        while (_isApplying)
        {
            cancellationToken.ThrowIfCancellationRequested();
            await Task.Delay(20, cancellationToken).ConfigureAwait(true);
        }
    }

    private async Task ApplySelectedEndpointsAsync()
    {
        if (!CanApplySelectedEndpoints)
        {
            return;
        }

        // Copied before the await, so rows toggled while the port works change pending but not the
        // request being sent.
        string[] requested = _pending.ToArray();
        _isApplying = true;
        // Raised right after the flag is set, so the command disables itself for the whole apply.
        RaiseSelectionChanged();
        try
        {
            await _port.SelectGlobalEndpointsAsync(requested).ConfigureAwait(true);
            _applied = requested.ToHashSet(StringComparer.Ordinal);
            foreach (SoundResponseOutputDeviceOption row in _devices)
            {
                bool isApplied = _applied.Contains(row.EndpointIdentity);
                // Applied comes from the request, while selection comes from the current pending
                // set, which may have changed during the await.
                row.ApplySelectionState(isApplied, _pending.Contains(row.EndpointIdentity));
            }

            SetStatus("播放设备已更新。");
        }
        catch (Exception exception)
        {
            // On failure the applied set and the rows stay as they were.
            SetStatus(AudioFailurePresentation.Describe(exception, "播放设备未更新，当前播放路由未改变") + "。");
        }
        finally
        {
            _isApplying = false;
            RaiseSelectionChanged();
        }
    }

    /// <summary>
    /// Invoked by each row created in RefreshAsync when its pending selection changes.
    /// </summary>
    private void OnPendingSelectionChanged(SoundResponseOutputDeviceOption option, bool isSelected)
    {
        if (isSelected)
        {
            _pending.Add(option.EndpointIdentity);
        }
        else
        {
            _pending.Remove(option.EndpointIdentity);
        }

        RaiseSelectionChanged();
    }

    private void SetStatus(string? text)
    {
        _statusText = text?.Trim() ?? string.Empty;
        OnPropertyChanged(nameof(StatusText));
    }

    private void RaiseSelectionChanged()
    {
        OnPropertyChanged(nameof(PendingSelectedEndpointCount));
        OnPropertyChanged(nameof(CanApplySelectedEndpoints));
        ApplySelectedEndpointsCommand.NotifyCanExecuteChanged();
    }
}
