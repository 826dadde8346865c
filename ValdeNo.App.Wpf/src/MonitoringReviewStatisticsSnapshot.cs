/*
 * Copies events, review revisions, classification revisions and optional contamination snapshots
 * into immutable arrays once, at construction, so a statistics rebuild reads a fixed set even if
 * the source sequences later change.
 */
using System.Collections.Immutable;
using ValdeNo.Application.Classification;
using ValdeNo.Application.Review;
using ValdeNo.Core.Monitoring;

namespace ValdeNo.App.Wpf;

/// <summary>
/// Point-in-time read model used to rebuild history statistics outside the UI thread.
/// The collections contain only already-materialized domain objects.
/// </summary>
internal sealed record MonitoringReviewStatisticsSnapshot
{
    public MonitoringReviewStatisticsSnapshot(
        IEnumerable<NoiseEvent> events,
        IEnumerable<EventReviewRevision> reviewRevisions,
        IEnumerable<EventClassificationRevision> classificationRevisions,
        IEnumerable<NoiseEventContaminationSnapshot>? contaminationSnapshots = null)
    {
        // The three required sequences throw ArgumentNullException when null; only contamination
        // snapshots may be left out.
        ArgumentNullException.ThrowIfNull(events);
        ArgumentNullException.ThrowIfNull(reviewRevisions);
        ArgumentNullException.ThrowIfNull(classificationRevisions);

        Events = events.ToImmutableArray();
        ReviewRevisions = reviewRevisions.ToImmutableArray();
        ClassificationRevisions = classificationRevisions.ToImmutableArray();
        // A null contamination argument becomes an empty array rather than a default
        // ImmutableArray, so readers can enumerate it without an IsDefault check.
        ContaminationSnapshots = (contaminationSnapshots ??
            Array.Empty<NoiseEventContaminationSnapshot>()).ToImmutableArray();
    }

    public ImmutableArray<NoiseEvent> Events { get; }

    public ImmutableArray<EventReviewRevision> ReviewRevisions { get; }

    public ImmutableArray<EventClassificationRevision> ClassificationRevisions { get; }

    public ImmutableArray<NoiseEventContaminationSnapshot> ContaminationSnapshots { get; }
}
