using ValdeNo.Core.Devices;
using ValdeNo.Core.Ports;

namespace ValdeNo.Adapters.Wasapi;

/// <summary>
/// A started capture session and its selected device snapshot. This type must stay
/// evidence-free: no persistence paths, metric labels, detection logic, or retained provider state.
/// </summary>
public sealed record WasapiCaptureOpenResult
{
    public WasapiCaptureOpenResult(AudioDeviceSnapshot device, IWasapiCaptureSession session)
    {
        ArgumentNullException.ThrowIfNull(device);
        ArgumentNullException.ThrowIfNull(session);

        // The device snapshot and the session must describe the same format, so consumers can read
        // the format from either one.
        if (!Equals(device.Format, session.Format))
        {
            throw new ArgumentException(
                "The opened session format must match the returned device snapshot.",
                nameof(session));
        }

        Device = device;
        Session = session;
    }

    public AudioDeviceSnapshot Device { get; }

    public IWasapiCaptureSession Session { get; }
}
