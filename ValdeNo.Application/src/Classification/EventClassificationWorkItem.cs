/*
 * Lists outcomes of a classification work request and defines a repository that appends
 * classification revisions and streams all revisions for one event.
 */
using System.Collections.Immutable;
using ValdeNo.Core.Audio;
using ValdeNo.Core.Monitoring;
using ValdeNo.Core.Time;
using ValdeNo.Dsp.ClassificationInput;

namespace ValdeNo.Application.Classification;

/// <summary>
/// Numbering starts at 1, so a default 0 matches no status.
/// </summary>
public enum EventClassificationWorkStatus
{
    Appended = 1,
    PersistenceFailed,
    EvidenceNotSucceeded,
    RejectedQueueFull,
    RejectedWorkerStopped,
    RejectedDuplicateEvent,
    Failed,
    RejectedPolicyPaused
}

public interface IEventClassificationRevisionRepository
{
    ValueTask AppendEventClassificationRevisionAsync(
        EventClassificationRevision revision,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Results are streamed asynchronously and can be cancelled while being enumerated.
    /// </summary>
    IAsyncEnumerable<EventClassificationRevision> GetEventClassificationRevisionsAsync(
        NoiseEventId eventId,
        CancellationToken cancellationToken = default);
}
