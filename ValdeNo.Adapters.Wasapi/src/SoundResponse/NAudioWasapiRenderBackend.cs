using System.Collections.Immutable;
using System.Runtime.CompilerServices;
using NAudio.CoreAudioApi;
using ValdeNo.Core.Audio;
using ValdeNo.Core.Devices;
using ValdeNo.Core.Ports;

namespace ValdeNo.Adapters.Wasapi.SoundResponse;

/// <summary>
/// Render backend on NAudio's Core Audio wrappers: active render endpoints in their shared-mode
/// mix format, the Windows default, and device-change notifications.
/// </summary>
public sealed class NAudioWasapiRenderBackend : IWasapiRenderBackend
{
    /// <summary>
    /// Stamps the observation time on every snapshot this backend creates.
    /// </summary>
    private readonly IClock _clock;

    public NAudioWasapiRenderBackend()
        : this(new SystemWasapiClock())
    {
    }

    public NAudioWasapiRenderBackend(IClock clock)
    {
        ArgumentNullException.ThrowIfNull(clock);
        _clock = clock;
    }

    /// <summary>
    /// Endpoints whose mix format cannot be mapped are left out.
    /// </summary>
    public ImmutableArray<RenderDeviceSnapshot> GetRenderDevices()
    {
        // One enumerator per call. It and each enumerated device are disposed before returning, so
        // no device object outlives the call.
        using var enumerator = new MMDeviceEnumerator();
        // The default ID is read once, before the loop, so every snapshot's default flag comes
        // from the same reading. It is null when no default can be read, and then no device is
        // flagged.
        var defaultId = TryGetDefaultEndpointId(enumerator);
        var devices = ImmutableArray.CreateBuilder<RenderDeviceSnapshot>();
        foreach (var device in enumerator.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active))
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
                    // Only WasapiCaptureException is skipped. Any other exception from the mapper
                    // ends the whole enumeration.
                    continue;
                }

                devices.Add(CreateSnapshot(device, format, string.Equals(device.ID, defaultId, StringComparison.Ordinal)));
            }
        }

        return devices.ToImmutable();
    }

    public RenderDeviceSnapshot GetDefaultRenderDevice()
    {
        using var enumerator = new MMDeviceEnumerator();
        // Role.Console matches TryGetDefaultEndpointId, so both paths agree on the default.
        // Failures propagate here; callers that can do without a default use
        // TryGetDefaultRenderDevice.
        using var device = enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Console);
        return CreateSnapshot(device, NAudioAudioFormatMapper.ToAudioFormat(device), isWindowsDefault: true);
    }

    /// <summary>
    /// Re-reads the render endpoints on every Core Audio notification and reports the difference
    /// from the previous reading.
    /// </summary>
    public async IAsyncEnumerable<WasapiBackendRenderDeviceChange> WatchRenderDeviceChangesAsync(
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        using var enumerator = new MMDeviceEnumerator();
        var client = new WasapiEndpointNotificationClient(DataFlow.Render);
        // The baseline is read before the callback is registered. A change landing in between
        // shows up only when the next notification triggers a re-read.
        var known = GetRenderDevices().ToDictionary(device => device.EndpointId, StringComparer.Ordinal);
        var knownDefault = TryGetDefaultRenderDevice();
        enumerator.RegisterEndpointNotificationCallback(client);
        try
        {
            while (await client.Signals.WaitToReadAsync(cancellationToken).ConfigureAwait(false))
            {
                // One signal is taken per pass. Each extra queued signal causes another full
                // re-read, which finds no difference and yields nothing.
                client.Signals.TryRead(out _);
                var current = GetRenderDevices().ToDictionary(device => device.EndpointId, StringComparer.Ordinal);
                // Removals are reported first, then additions and changes, then the default
                // change.
                foreach (var previous in known.Values.Where(device => !current.ContainsKey(device.EndpointId)))
                {
                    yield return new WasapiBackendRenderDeviceChange(RenderDeviceChangeKind.Removed, previous, null);
                }

                foreach (var device in current.Values)
                {
                    if (!known.TryGetValue(device.EndpointId, out var previous))
                    {
                        yield return new WasapiBackendRenderDeviceChange(RenderDeviceChangeKind.Added, null, device);
                    }
                    else if (!HaveSameDeviceConfiguration(previous, device))
                    {
                        // Only configuration fields count, so a new observation time alone yields
                        // no Changed.
                        yield return new WasapiBackendRenderDeviceChange(RenderDeviceChangeKind.Changed, previous, device);
                    }
                }

                var currentDefault = TryGetDefaultRenderDevice();
                // Compared by ID only. A null on one side, from no default or a failed read,
                // counts as a change.
                if (!string.Equals(knownDefault?.EndpointId, currentDefault?.EndpointId, StringComparison.Ordinal))
                {
                    yield return new WasapiBackendRenderDeviceChange(RenderDeviceChangeKind.DefaultChanged, knownDefault, currentDefault);
                }

                // The baseline moves only after every change for this pass is yielded. A consumer
                // that stops partway leaves the rest unreported.
                known = current;
                knownDefault = currentDefault;
            }
        }
        finally
        {
            // Runs on cancellation, on an error and when the consumer disposes the enumerator
            // early.
            enumerator.UnregisterEndpointNotificationCallback(client);
        }
    }

    /// <summary>
    /// Compares every render-relevant field; the observation time and the default flag are not
    /// part of a device's configuration.
    /// </summary>
    public static bool HaveSameDeviceConfiguration(RenderDeviceSnapshot left, RenderDeviceSnapshot right)
    {
        ArgumentNullException.ThrowIfNull(left);
        ArgumentNullException.ThrowIfNull(right);
        // EndpointId is compared too, so snapshots of two different devices never count as the
        // same configuration.
        return string.Equals(left.EndpointId, right.EndpointId, StringComparison.Ordinal)
            && string.Equals(left.ContainerId, right.ContainerId, StringComparison.Ordinal)
            && string.Equals(left.HardwareId, right.HardwareId, StringComparison.Ordinal)
            && string.Equals(left.DisplayName, right.DisplayName, StringComparison.Ordinal)
            && left.Kind == right.Kind
            && left.MixFormat.Equals(right.MixFormat);
    }

    private RenderDeviceSnapshot? TryGetDefaultRenderDevice()
    {
        try
        {
            return GetDefaultRenderDevice();
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            return null;
        }
    }

    private static string? TryGetDefaultEndpointId(MMDeviceEnumerator enumerator)
    {
        try
        {
            using var device = enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Console);
            return device.ID;
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            return null;
        }
    }

    /// <summary>
    /// ContainerId and HardwareId are always null and Kind is always Unknown here, so only the ID,
    /// name and mix format can differ. A blank friendly name falls back to the endpoint ID.
    /// </summary>
    private RenderDeviceSnapshot CreateSnapshot(MMDevice device, AudioFormat mixFormat, bool isWindowsDefault) =>
        new(
            device.ID,
            null,
            null,
            string.IsNullOrWhiteSpace(device.FriendlyName) ? device.ID : device.FriendlyName,
            AudioDeviceKind.Unknown,
            mixFormat,
            isWindowsDefault,
            _clock.UtcNow);
}
