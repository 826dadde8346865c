/*
 * Pairs an input-unavailable reason with its boundary source; FromUnavailable always sets the
 * source to InputUnavailable.
 */
using ValdeNo.Core.Levels;

namespace ValdeNo.App.Wpf;

internal readonly record struct SoundResponseInputBoundary(
    InputUnavailableReason Reason,
    SoundResponseInputBoundarySource Source)
{
    public static SoundResponseInputBoundary FromUnavailable(InputUnavailableReason reason)
        => new(reason, SoundResponseInputBoundarySource.InputUnavailable);
}
