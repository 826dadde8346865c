/*
 * Returns a snapshot of the current playback library, asynchronously and cancellably.
 */
namespace ValdeNo.Application.SoundResponseAssets;

public interface ISoundResponsePlaybackLibrarySnapshotProvider
{
    ValueTask<SoundResponsePlaybackLibrarySnapshot> GetCurrentPlaybackLibraryAsync(
        CancellationToken cancellationToken = default);
}
