using ValdeNo.Core.Devices;

namespace ValdeNo.Adapters.Wasapi.SoundResponse;

public interface IWasapiGlobalRenderEndpointSelectionProvider
{
    /// <summary>
    /// Returns the current global render-endpoint selection.
    /// </summary>
    WasapiGlobalRenderEndpointSelectionSnapshot GetCurrent();
}
