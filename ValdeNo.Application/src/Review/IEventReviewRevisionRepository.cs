/*
 * Appends a review revision for a noise event together with its audit entry in one call. It
 * streams an event's revisions back asynchronously.
 */
using ValdeNo.Core.Monitoring;

namespace ValdeNo.Application.Review;

public interface IEventReviewRevisionRepository
{
    ValueTask AppendEventReviewRevisionWithAuditAsync(
        EventReviewRevision revision,
        AuditEntry audit,
        CancellationToken cancellationToken = default);

    IAsyncEnumerable<EventReviewRevision> GetEventReviewRevisionsAsync(
        NoiseEventId eventId,
        CancellationToken cancellationToken = default);
}
