using System.IO;
using System.Text.Json;
using ValdeNo.Adapters.Wasapi.SoundResponse;
using ValdeNo.Application.SoundResponse.Runtime;
using ValdeNo.Core.Devices;
using ValdeNo.Core.SoundResponse;
using ValdeNo.Presentation.ViewModels;

namespace ValdeNo.App.Wpf.SoundResponse;

/// <summary>
/// Playback-device configuration over the shared Wasapi render broker it owns: lists the render endpoints,
/// sets the broker's global endpoint selection and the default application volume, and keeps both
/// in a small JSON file in the data folder so they survive a restart. Endpoint changes reported by
/// Windows raise <see cref="TopologyChanged"/>.
/// </summary>
public sealed class SoundResponseOutputDeviceConfiguration :
    ISoundResponseOutputDeviceConfigurationPort,
    IAsyncDisposable
{
    public const string SettingsFileName = "sound-response-output.json";

    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    private readonly WasapiSoundResponseRenderBroker _broker;
    private readonly MutableWasapiGlobalRenderEndpointSelectionProvider _selection;
    private readonly string _settingsPath;
    /// <summary>
    /// Serializes the file save and the broker update, so the saved file and the running selection
    /// change in the same order.
    /// </summary>
    private readonly SemaphoreSlim _serial = new(1, 1);
    private readonly CancellationTokenSource _watchLifetime = new();
    private Task? _watchTask;
    private double _defaultApplicationVolume = SoundResponseApplicationVolume.Unity;
    private int _disposed;

    /// <summary>
    /// Creates the process's shared render broker; the sound-response runtime renders through
    /// <see cref="RenderBroker"/> and this object disposes it last.
    /// </summary>
    public SoundResponseOutputDeviceConfiguration(string dataRoot)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(dataRoot);
        _broker = new WasapiSoundResponseRenderBroker();
        _selection = _broker.MutableGlobalEndpointSelection!;
        _settingsPath = Path.Combine(dataRoot, SettingsFileName);
    }

    public WasapiSoundResponseRenderBroker RenderBroker => _broker;

    public event EventHandler? TopologyChanged;

    /// <summary>
    /// Read outside the gate by refresh and other threads, hence the volatile access.
    /// </summary>
    public double DefaultApplicationVolume => Volatile.Read(ref _defaultApplicationVolume);

    /// <summary>
    /// Restores the saved selection and volume into the broker and starts watching render-device
    /// changes. A missing or unreadable file leaves the broker following the Windows default.
    /// </summary>
    public async ValueTask<SoundResponseOutputEndpointSettingsLoadStatus> LoadAsync(CancellationToken cancellationToken = default)
    {
        // Checked without taking the gate, unlike the other writers.
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
        SavedSettings? saved = null;
        var status = SoundResponseOutputEndpointSettingsLoadStatus.NotFound;
        try
        {
            if (File.Exists(_settingsPath))
            {
                await using var stream = new FileStream(_settingsPath, FileMode.Open, FileAccess.Read, FileShare.Read);
                saved = await JsonSerializer.DeserializeAsync<SavedSettings>(stream, JsonOptions, cancellationToken).ConfigureAwait(false);
                // A parsed file whose volume fails validation counts as Invalid and nothing from
                // it is applied. A JSON null literal also deserializes to null and counts as
                // Invalid.
                status = saved is not null && SoundResponseApplicationVolume.IsValid(saved.DefaultApplicationVolume)
                    ? SoundResponseOutputEndpointSettingsLoadStatus.Loaded
                    : SoundResponseOutputEndpointSettingsLoadStatus.Invalid;
            }
        }
        catch (JsonException)
        {
            status = SoundResponseOutputEndpointSettingsLoadStatus.Invalid;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            status = SoundResponseOutputEndpointSettingsLoadStatus.Unavailable;
        }

        if (status == SoundResponseOutputEndpointSettingsLoadStatus.Loaded && saved is not null)
        {
            // Blank identities are dropped. A missing list, or one that ends up empty, means
            // following the Windows default.
            string[] endpoints = saved.EndpointIdentities?.Where(static id => !string.IsNullOrWhiteSpace(id)).ToArray() ?? [];
            if (endpoints.Length == 0)
                _selection.SetFollowWindowsDefault();
            else
                _selection.SetSelectedEndpoints(endpoints);
            // Volume is set before the broker is notified, so the notification sees the restored
            // volume.
            Volatile.Write(ref _defaultApplicationVolume, saved.DefaultApplicationVolume);
            _broker.SetLiveApplicationVolume(saved.DefaultApplicationVolume);
            await _broker.NotifyGlobalEndpointSelectionChangedAsync(cancellationToken).ConfigureAwait(false);
        }

        // The watcher starts once, whatever the load status, and later loads reuse it.
        _watchTask ??= Task.Run(() => WatchRenderDevicesAsync(_watchLifetime.Token));
        return status;
    }

    public ValueTask<SoundResponseOutputDeviceCatalogResult> RefreshAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
        IReadOnlyList<RenderDeviceSnapshot> devices = _broker.Backend.GetRenderDevices();
        WasapiGlobalRenderEndpointSelectionSnapshot selection = _selection.GetCurrent();
        // The first device flagged as the Windows default. If none is flagged, a follow-default
        // selection reports no selected endpoints.
        string? defaultEndpoint = devices.FirstOrDefault(static device => device.IsWindowsDefault)?.EndpointId;
        IReadOnlyList<string> selected = selection.FollowsWindowsDefault
            ? defaultEndpoint is null ? [] : [defaultEndpoint]
            : selection.EndpointIdentities;
        var endpoints = devices
            .Select(device => new SoundResponseOutputDeviceOption(
                device.EndpointId,
                device.DisplayName,
                device.IsWindowsDefault,
                $"{device.MixFormat.SampleRate} Hz · {device.MixFormat.Channels} 声道",
                isAvailable: true))
            .ToArray();
        string status = devices.Count == 0
            ? "没有找到可用的播放设备。"
            : selection.FollowsWindowsDefault ? "跟随 Windows 默认播放设备。" : $"已选择 {selected.Count} 个播放设备。";
        return ValueTask.FromResult(new SoundResponseOutputDeviceCatalogResult(
            devices.Count > 0,
            endpoints,
            selected.Count > 0 ? selected[0] : string.Empty,
            status)
        {
            DefaultApplicationVolume = DefaultApplicationVolume,
            GlobalEndpointIdentities = selected,
            FollowsWindowsDefault = selection.FollowsWindowsDefault,
            GlobalSelectionMode = selection.SelectionMode
        });
    }

    public async ValueTask<SoundResponseConfirmedEndpoint> SelectGlobalEndpointAsync(
        string endpointIdentity,
        CancellationToken cancellationToken = default)
    {
        // One identity in gives exactly one confirmed endpoint, because each identity either adds
        // an entry or throws.
        SoundResponseConfirmedEndpointSet set = await SelectGlobalEndpointsAsync([endpointIdentity], cancellationToken).ConfigureAwait(false);
        return set.Endpoints[0];
    }

    public async ValueTask<SoundResponseConfirmedEndpointSet> SelectGlobalEndpointsAsync(
        IReadOnlyCollection<string> endpointIdentities,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(endpointIdentities);
        if (endpointIdentities.Count == 0)
            throw new ArgumentException("至少需要一个播放设备。", nameof(endpointIdentities));
        // Validated against one device snapshot before the gate is taken. Any unknown identity
        // throws before anything is saved. Duplicate identities are kept, each adding its own
        // entry.
        IReadOnlyList<RenderDeviceSnapshot> devices = _broker.Backend.GetRenderDevices();
        var confirmed = new List<SoundResponseConfirmedEndpoint>();
        foreach (string identity in endpointIdentities)
        {
            RenderDeviceSnapshot device = devices.FirstOrDefault(candidate =>
                    string.Equals(candidate.EndpointId, identity, StringComparison.Ordinal))
                ?? throw new InvalidOperationException("所选播放设备当前不可用。");
            confirmed.Add(new SoundResponseConfirmedEndpoint(
                device.EndpointId,
                WasapiSoundResponseRenderBroker.ComputeEndpointConfigurationFingerprint(device)));
        }

        await _serial.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
            string[] identities = confirmed.Select(static endpoint => endpoint.EndpointIdentity).ToArray();
            // The file is written first, so a failed save leaves the running route unchanged.
            await SaveAsync(identities, DefaultApplicationVolume, cancellationToken).ConfigureAwait(false);
            _selection.SetSelectedEndpoints(identities);
            await _broker.NotifyGlobalEndpointSelectionChangedAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _serial.Release();
        }

        // Raised after the gate is released, so a handler can call back into this object without
        // blocking on it.
        TopologyChanged?.Invoke(this, EventArgs.Empty);
        return new SoundResponseConfirmedEndpointSet(confirmed);
    }

    public async ValueTask ClearGlobalEndpointAsync(CancellationToken cancellationToken = default)
    {
        await _serial.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
            // An empty list is saved for follow-default, the same convention that LoadAsync reads
            // back.
            await SaveAsync([], DefaultApplicationVolume, cancellationToken).ConfigureAwait(false);
            _selection.SetFollowWindowsDefault();
            await _broker.NotifyGlobalEndpointSelectionChangedAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _serial.Release();
        }

        TopologyChanged?.Invoke(this, EventArgs.Empty);
    }

    public async ValueTask<double> SaveDefaultApplicationVolumeAsync(
        double volume,
        CancellationToken cancellationToken = default)
    {
        if (!SoundResponseApplicationVolume.IsValid(volume))
            throw new ArgumentOutOfRangeException(nameof(volume));
        await _serial.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
            WasapiGlobalRenderEndpointSelectionSnapshot selection = _selection.GetCurrent();
            await SaveAsync(
                selection.FollowsWindowsDefault ? [] : selection.EndpointIdentities.ToArray(),
                volume,
                cancellationToken).ConfigureAwait(false);
            // Memory and broker change only after the save succeeded, so a failed save changes
            // nothing live.
            Volatile.Write(ref _defaultApplicationVolume, volume);
            _broker.SetLiveApplicationVolume(volume);
            return volume;
        }
        finally
        {
            _serial.Release();
        }
    }

    public async ValueTask<SoundResponseOutputConfirmationResult> ConfirmRuleOutputAsync(
        SoundResponseActionDefinition action,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(action);
        SoundResponseRuntimeEndpointSetSnapshot endpoints =
            await _broker.ResolveManyAsync(action, cancellationToken).ConfigureAwait(false);
        if (!endpoints.IsResolved)
            throw new InvalidOperationException("当前没有可确认的播放设备。");
        var confirmations = new SoundResponseConfirmedEndpointSet(endpoints.Endpoints.Select(static endpoint =>
            new SoundResponseConfirmedEndpoint(
                endpoint.Resolution.ResolvedEndpointIdentity!,
                endpoint.Resolution.ResolvedConfigurationFingerprint!)));
        return new SoundResponseOutputConfirmationResult(confirmations, "播放设备已确认。");
    }

    /// <summary>
    /// Sets only the broker's live volume. Neither the saved file nor DefaultApplicationVolume
    /// changes.
    /// </summary>
    public void ApplyLiveApplicationVolume(double volume) => _broker.SetLiveApplicationVolume(volume);

    public async ValueTask DisposeAsync()
    {
        // Only the first call proceeds, so repeated disposal is harmless.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
            return;
        // Cancelled before awaiting, because the watcher runs until this token is cancelled.
        _watchLifetime.Cancel();
        if (_watchTask is not null)
        {
            try
            {
                await _watchTask.ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
            }
        }

        _watchLifetime.Dispose();
        // The broker goes last, after the watcher that reads its backend has stopped.
        await _broker.DisposeAsync().ConfigureAwait(false);
    }

    private async Task WatchRenderDevicesAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                // A stream that ends normally also falls through to the delay and is then
                // reopened.
                await foreach (var _ in _broker.Backend.WatchRenderDeviceChangesAsync(cancellationToken).ConfigureAwait(false))
                {
                    await _broker.NotifyDefaultEndpointChangedAsync(cancellationToken).ConfigureAwait(false);
                    TopologyChanged?.Invoke(this, EventArgs.Empty);
                }
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                return;
            }
            catch (Exception)
            {
                // A failed watch is retried; listing on refresh still works meanwhile.
            }

            // Fixed 5-second pause between retries. Cancellation during it throws out of the loop.
            await Task.Delay(TimeSpan.FromSeconds(5), cancellationToken).ConfigureAwait(false);
        }
    }

    private async ValueTask SaveAsync(string[] endpointIdentities, double volume, CancellationToken cancellationToken)
    {
        // The new content is fully written before it replaces the old file, so a failed write
        // leaves the previous settings in place. FileMode.Create overwrites any leftover temporary
        // file.
        string temporaryPath = _settingsPath + ".tmp";
        await using (var stream = new FileStream(temporaryPath, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            await JsonSerializer.SerializeAsync(
                stream,
                new SavedSettings { EndpointIdentities = endpointIdentities, DefaultApplicationVolume = volume },
                JsonOptions,
                cancellationToken).ConfigureAwait(false);
        }

        File.Move(temporaryPath, _settingsPath, overwrite: true);
    }

    private sealed class SavedSettings
    {
        public string[]? EndpointIdentities { get; init; }
        /// <summary>
        /// A file without a volume field reads as Unity.
        /// </summary>
        public double DefaultApplicationVolume { get; init; } = SoundResponseApplicationVolume.Unity;
    }
}
