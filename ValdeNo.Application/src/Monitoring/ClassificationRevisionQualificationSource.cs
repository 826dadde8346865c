/*
 * Holds a classification revision's source coverage window within one monotonic epoch; Validate
 * throws on an empty revision identity or a reversed window, and construction alone runs neither
 * check.
 */
using ValdeNo.Core.Monitoring;
using ValdeNo.Core.Time;

namespace ValdeNo.Application.Monitoring;

public sealed record ClassificationRevisionQualificationSource(
    EventClassificationRevisionId RevisionId,
    MonotonicEpochId SourceEpoch,
    MonotonicTimestamp StartsAt,
    MonotonicTimestamp EndsAt)
{
    public void Validate()
    {
        if (RevisionId.Value == Guid.Empty)
        {
            throw new ArgumentException(
                "A classification qualification requires a revision identity.",
                nameof(RevisionId));
        }
        // Only a strictly earlier end fails, so an equal start and end pass as a zero-length
        // window.
        if (EndsAt < StartsAt)
        {
            throw new ArgumentOutOfRangeException(
                nameof(EndsAt),
                EndsAt,
                "Classification source coverage must be ordered.");
        }
    }
}
