namespace ValdeNo.Application.SoundResponse.Rendering;

/// <summary>
/// Playable content built from a frozen asset by an output adapter. Whoever holds it last
/// (the runtime, or the render broker once a request is handed over) disposes it.
/// </summary>
public interface ISoundResponseRenderSource : IDisposable
{
}
