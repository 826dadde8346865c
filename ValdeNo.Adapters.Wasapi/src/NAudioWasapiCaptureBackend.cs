using System.Collections.Immutable;
using System.Runtime.CompilerServices;
using NAudio.CoreAudioApi;
using ValdeNo.Core.Audio;
using ValdeNo.Core.Devices;
using ValdeNo.Core.Ports;

namespace ValdeNo.Adapters.Wasapi;

/// <summary>
/// Capture backend on NAudio's Core Audio wrappers: active capture endpoints in their shared-mode
/// mix format, endpoint volume, shared-mode capture sessions and device-change notifications.
/// </summary>
public sealed class NAudioWasapiCaptureBackend : IWasapiCaptureBackend
{
    private const int DefaultBufferMilliseconds = 100;

    private readonly IClock _clock;
    private readonly IRuntimePerformanceObserver? _runtimePerformanceObserver;
    private readonly int _bufferMilliseconds;

    public NAudioWasapiCaptureBackend(
        IClock clock,
        IRuntimePerformanceObserver? runtimePerformanceObserver = null,
        int bufferMilliseconds = DefaultBufferMilliseconds)
    {
        ArgumentNullException.ThrowIfNull(clock);
        ArgumentOutOfRangeException.ThrowIfLessThan(bufferMilliseconds, 1);
        _clock = clock;
        _runtimePerformanceObserver = runtimePerformanceObserver;
        _bufferMilliseconds = bufferMilliseconds;
    }

    /// <summary>
    /// Endpoints whose mix format cannot be mapped are left out.
    /// </summary>
    public ImmutableArray<AudioDeviceSnapshot> GetCaptureDevices()
    {
        using var enumerator = new MMDeviceEnumerator();
        var devices = ImmutableArray.CreateBuilder<AudioDeviceSnapshot>();
        foreach (var device in enumerator.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active))
        {
            using (device)
            {
                AudioFormat format;
                try
                {
                    format = NAudioAudioFormatMapper.ToAudioFormat(device);
                }
                catch (WasapiCaptureException)
                {
                    continue;
                }

                devices.Add(CreateSnapshot(device, format));
            }
        }

        return devices.ToImmutable();
    }

    public AudioDeviceSnapshot GetDefaultCaptureDevice()
    {
        using var enumerator = new MMDeviceEnumerator();
        using var device = enumerator.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Console);
        return CreateSnapshot(device, NAudioAudioFormatMapper.ToAudioFormat(device));
    }

    public double GetEndpointMasterVolumePercent(string endpointIdentity)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(endpointIdentity);
        using var enumerator = new MMDeviceEnumerator();
        using var device = enumerator.GetDevice(endpointIdentity);
        return device.AudioEndpointVolume.MasterVolumeLevelScalar * 100.0;
    }

    public double SetEndpointMasterVolumePercent(string endpointIdentity, double volumePercent)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(endpointIdentity);
        if (!double.IsFinite(volumePercent) || volumePercent is < 0 or > 100)
        {
            throw new ArgumentOutOfRangeException(nameof(volumePercent));
        }

        using var enumerator = new MMDeviceEnumerator();
        using var device = enumerator.GetDevice(endpointIdentity);
        device.AudioEndpointVolume.MasterVolumeLevelScalar = (float)(volumePercent / 100.0);
        return device.AudioEndpointVolume.MasterVolumeLevelScalar * 100.0;
    }

    /// <summary>
    /// Opens shared-mode, event-driven capture in the endpoint's mix format. The session takes
    /// ownership of the enumerator, device and capture; on failure they are released here.
    /// </summary>
    public WasapiCaptureOpenResult OpenCapture(AudioDeviceSnapshot device)
    {
        ArgumentNullException.ThrowIfNull(device);
        var enumerator = new MMDeviceEnumerator();
        MMDevice? endpoint = null;
        WasapiCapture? capture = null;
        try
        {
            endpoint = enumerator.GetDevice(device.EndpointId);
            if (endpoint.DataFlow != DataFlow.Capture || endpoint.State != DeviceState.Active)
            {
                throw new WasapiCaptureException(new WasapiFailure(
                    WasapiFailureKind.DeviceDisconnected,
                    WasapiFailureMapper.ToUnavailableReason(WasapiFailureKind.DeviceDisconnected),
                    "The selected capture endpoint is no longer active."));
            }

            capture = new WasapiCapture(endpoint, useEventSync: true, _bufferMilliseconds);
            var format = NAudioAudioFormatMapper.ToAudioFormat(capture.WaveFormat);
            var isMuted = endpoint.AudioEndpointVolume.Mute;
            var snapshot = CreateSnapshot(endpoint, format);
            var session = new NAudioWasapiCaptureSession(
                enumerator,
                endpoint,
                capture,
                format,
                _bufferMilliseconds,
                isMuted,
                _runtimePerformanceObserver);
            return new WasapiCaptureOpenResult(snapshot, session);
        }
        catch
        {
            capture?.Dispose();
            endpoint?.Dispose();
            enumerator.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Re-reads the capture endpoints on every Core Audio notification and reports the difference
    /// from the previous reading.
    /// </summary>
    public async IAsyncEnumerable<WasapiBackendDeviceChange> WatchCaptureDeviceChangesAsync(
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        using var enumerator = new MMDeviceEnumerator();
        var client = new WasapiEndpointNotificationClient(DataFlow.Capture);
        var known = GetCaptureDevices().ToDictionary(device => device.EndpointId, StringComparer.Ordinal);
        var knownDefault = TryGetDefaultCaptureDevice();
        enumerator.RegisterEndpointNotificationCallback(client);
        try
        {
            while (await client.Signals.WaitToReadAsync(cancellationToken).ConfigureAwait(false))
            {
                client.Signals.TryRead(out _);
                var current = GetCaptureDevices().ToDictionary(device => device.EndpointId, StringComparer.Ordinal);
                foreach (var previous in known.Values.Where(device => !current.ContainsKey(device.EndpointId)))
                {
                    yield return new WasapiBackendDeviceChange(AudioDeviceChangeKind.Removed, previous, null);
                }

                foreach (var device in current.Values)
                {
                    if (!known.TryGetValue(device.EndpointId, out var previous))
                    {
                        yield return new WasapiBackendDeviceChange(AudioDeviceChangeKind.Added, null, device);
                    }
                    else if (previous.Fingerprint != device.Fingerprint)
                    {
                        yield return new WasapiBackendDeviceChange(
                            previous.Format.Equals(device.Format) ? AudioDeviceChangeKind.Changed : AudioDeviceChangeKind.FormatChanged,
                            previous,
                            device);
                    }
                }

                var currentDefault = TryGetDefaultCaptureDevice();
                if (!string.Equals(knownDefault?.EndpointId, currentDefault?.EndpointId, StringComparison.Ordinal))
                {
                    yield return new WasapiBackendDeviceChange(AudioDeviceChangeKind.DefaultChanged, knownDefault, currentDefault);
                }

                known = current;
                knownDefault = currentDefault;
            }
        }
        finally
        {
            enumerator.UnregisterEndpointNotificationCallback(client);
        }
    }

    private AudioDeviceSnapshot? TryGetDefaultCaptureDevice()
    {
        try
        {
            return GetDefaultCaptureDevice();
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            return null;
        }
    }

    /// <summary>
    /// Core Audio does not report Bluetooth mode, enhancements or RAW support here, so those stay
    /// Unknown.
    /// </summary>
    private AudioDeviceSnapshot CreateSnapshot(MMDevice device, AudioFormat format)
    {
        decimal? inputGainPercent;
        try
        {
            inputGainPercent = Math.Round((decimal)device.AudioEndpointVolume.MasterVolumeLevelScalar * 100m, 2);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            inputGainPercent = null;
        }

        return new AudioDeviceSnapshot(
            device.ID,
            null,
            null,
            string.IsNullOrWhiteSpace(device.FriendlyName) ? device.ID : device.FriendlyName,
            AudioDeviceKind.Unknown,
            format,
            inputGainPercent is < 0 or > 100 ? null : inputGainPercent,
            BluetoothAudioMode.Unknown,
            DeviceProcessingState.Unknown,
            RawCaptureState.Unknown,
            _clock.UtcNow);
    }
}
