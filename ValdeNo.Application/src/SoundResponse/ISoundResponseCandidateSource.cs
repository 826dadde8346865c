/*
 * Reads candidates one at a time. A second interface reports queue-full drops as a running count
 * and as an awaitable signal.
 */
namespace ValdeNo.Application.SoundResponse;

public interface ISoundResponseCandidateSource
{
    ValueTask<SoundResponseCandidate> ReadAsync(CancellationToken cancellationToken);
}

public interface ISoundResponseCandidateDropCounterSource
{
    long DroppedQueueFullCount { get; }

    ValueTask<bool> ReadDroppedQueueFullSignalAsync(CancellationToken cancellationToken);
}
