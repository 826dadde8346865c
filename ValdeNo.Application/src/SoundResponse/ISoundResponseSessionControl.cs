/*
 * Arms and disarms sound responses and reports whether they are armed. StopAllAsync is a call
 * separate from disarming.
 */
namespace ValdeNo.Application.SoundResponse;

public interface ISoundResponseSessionControl
{
    bool IsArmed { get; }

    ValueTask ArmAsync(
        CancellationToken cancellationToken = default);

    ValueTask DisarmAsync(
        CancellationToken cancellationToken = default);

    ValueTask StopAllAsync(
        CancellationToken cancellationToken = default);
}
