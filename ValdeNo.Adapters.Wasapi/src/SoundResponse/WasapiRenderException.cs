namespace ValdeNo.Adapters.Wasapi.SoundResponse;

/// <summary>
/// A render endpoint could not be opened or stopped unexpectedly.
/// </summary>
public sealed class WasapiRenderException : Exception
{
    public WasapiRenderException(string message, Exception? innerException = null)
        : base(message, innerException)
    {
    }
}
