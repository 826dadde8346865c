using System.Threading.Channels;
using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;

namespace ValdeNo.Adapters.Wasapi;

/// <summary>
/// Turns Core Audio endpoint notifications for one data flow into wake-ups. The callbacks only
/// signal; the watcher re-reads the devices outside the callback, as Core Audio requires.
/// </summary>
internal sealed class WasapiEndpointNotificationClient : IMMNotificationClient
{
    private readonly DataFlow _flow;
    private readonly Channel<bool> _signals = Channel.CreateBounded<bool>(
        new BoundedChannelOptions(1) { FullMode = BoundedChannelFullMode.DropWrite, SingleReader = true });

    public WasapiEndpointNotificationClient(DataFlow flow)
    {
        _flow = flow;
    }

    public ChannelReader<bool> Signals => _signals.Reader;

    public void OnDeviceStateChanged(string deviceId, DeviceState newState) => Signal();

    public void OnDeviceAdded(string pwstrDeviceId) => Signal();

    public void OnDeviceRemoved(string deviceId) => Signal();

    public void OnDefaultDeviceChanged(DataFlow flow, Role role, string defaultDeviceId)
    {
        if (flow == _flow && role == Role.Console)
        {
            Signal();
        }
    }

    public void OnPropertyValueChanged(string pwstrDeviceId, PropertyKey key) => Signal();

    private void Signal() => _signals.Writer.TryWrite(true);
}
