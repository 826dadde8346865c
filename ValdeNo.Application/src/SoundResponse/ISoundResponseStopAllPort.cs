/*
 * A single asynchronous call that stops all sound responses at once.
 */
namespace ValdeNo.Application.SoundResponse;

public interface ISoundResponseStopAllPort
{
    ValueTask StopAllAsync(CancellationToken cancellationToken = default);
}
