namespace ValdeNo.Adapters.Wasapi.SoundResponse;

public interface IWasapiRenderEndpointVolumeBackend
{
    double GetEndpointMasterVolumePercent(string endpointIdentity);

    /// <summary>
    /// Returns a volume percentage, which may differ from the value requested.
    /// </summary>
    double SetEndpointMasterVolumePercent(string endpointIdentity, double volumePercent);
}
