using System.Collections.Immutable;

namespace ValdeNo.Core.Monitoring;

public sealed record MonitoringContaminationOverlay
{
    /// <summary>
    /// Shared instance built through the validating constructor, so it always carries the Clean
    /// assessment and an empty source list.
    /// </summary>
    public static MonitoringContaminationOverlay Clean { get; } = new(MonitoringContaminationAssessment.Clean);

    public MonitoringContaminationOverlay(
        MonitoringContaminationAssessment assessment,
        IEnumerable<MonitoringContaminationSourceLink>? sources = null)
    {
        // Rejects integers cast to the enum that match no declared member, so every later
        // assessment check sees a named value.
        if (!Enum.IsDefined(assessment)) throw new ArgumentOutOfRangeException(nameof(assessment));

        // ToImmutableArray copies the caller's sequence in a single pass. Later changes to the
        // caller's collection cannot reach Sources. A null element throws here, before any source
        // is validated.
        var frozenSources = (sources ?? Array.Empty<MonitoringContaminationSourceLink>()).Select(static source =>
            source ?? throw new ArgumentException("Contamination sources cannot contain null.", nameof(sources))).ToImmutableArray();
        // Validation runs on the frozen copy, so the links that are checked are exactly the links
        // that are stored.
        foreach (var source in frozenSources) source.Validate();
        // Clean must name no sources. The two known contamination assessments below must name at
        // least one. Any other defined assessment may have sources or none.
        if (assessment == MonitoringContaminationAssessment.Clean && !frozenSources.IsEmpty)
            throw new ArgumentException("A clean overlay cannot name contamination sources.", nameof(sources));
        if (assessment is MonitoringContaminationAssessment.SystemOutputContaminated
                or MonitoringContaminationAssessment.ExternalOverlapPossible
            && frozenSources.IsEmpty)
        {
            throw new ArgumentException("A known contamination assessment requires source links.", nameof(sources));
        }
        Assessment = assessment;
        Sources = frozenSources;
    }
    public MonitoringContaminationAssessment Assessment { get; }
    public ImmutableArray<MonitoringContaminationSourceLink> Sources { get; }
}

/// <summary>
/// Later-owned snapshot for a noise event. Its identity and coherent overlay are
/// accepted independently of private segment identities or waveform bytes.
/// <see cref="Validate"/> checks snapshot presence only; coverage of transient
/// tokens and of the contributing snapshots belongs to the composer.
/// </summary>
public sealed record NoiseEventContaminationSnapshot(
    NoiseEventId EventId,
    MonitoringContaminationOverlay Overlay)
{
    /// <summary>
    /// Rejects an empty event identity or missing overlay.
    /// </summary>
    public void Validate()
    {
        // Guid.Empty stands for no identity, so a default NoiseEventId is rejected.
        if (EventId.Value == Guid.Empty) throw new ArgumentException("An event identity is required.", nameof(EventId));
        ArgumentNullException.ThrowIfNull(Overlay);
    }
}

/// <summary>
/// Later-owned masking-free segment snapshot. The segment's stable public
/// label is its identity; raw private segment ids remain outside this surface.
/// </summary>
public sealed record MonitoringSegmentContaminationSnapshot(
    string SegmentId,
    MonitoringContaminationOverlay Overlay)
{
    /// <summary>
    /// Rejects a missing segment label or overlay. Existence of the referenced
    /// segment is checked by the composer with access to all snapshots.
    /// </summary>
    public void Validate()
    {
        if (string.IsNullOrWhiteSpace(SegmentId)) throw new ArgumentException("A segment identity is required.", nameof(SegmentId));
        ArgumentNullException.ThrowIfNull(Overlay);
    }
}

/// <summary>
/// One external, non-causal ordinal classification's independent overlay.
/// <see cref="Validate"/> checks local validity only. A referenced event, the
/// extraction-owned negative <c>int</c> sentinel, and uniqueness of the
/// per-event classification ordinal are the composer's responsibility.
/// </summary>
public sealed record SoundClassificationContaminationSnapshot(
    NoiseEventId EventId,
    int ClassificationOrdinal,
    MonitoringContaminationOverlay Overlay)
{
    /// <summary>
    /// Rejects an empty event identity, a negative ordinal, or a missing
    /// overlay.
    /// </summary>
    public void Validate()
    {
        if (EventId.Value == Guid.Empty) throw new ArgumentException("An event identity is required.", nameof(EventId));
        // Zero is a valid ordinal. Only negative values are rejected here, and duplicates are left
        // to the composer.
        if (ClassificationOrdinal < 0) throw new ArgumentOutOfRangeException(nameof(ClassificationOrdinal));
        ArgumentNullException.ThrowIfNull(Overlay);
    }
}

/// <summary>
/// Masking-free recording-level counts by coherent contamination assessment.
/// The sum with <see cref="QualifiedRecordCount"/> defines a complete qualified
/// population; absence of a count of unknowns is not implied. The composer must
/// reconcile this sum with its complete qualified-segment cardinality.
/// </summary>
public sealed record MonitoringStatisticsContaminationSnapshot(
    int CleanRecordCount,
    int SystemOutputContaminatedRecordCount,
    int ExternalOverlapPossibleRecordCount,
    int UnknownRecordCount)
{
    /// <summary>
    /// Number of snapshots in all four assessment buckets together.
    /// </summary>
    public int QualifiedRecordCount => checked(
        CleanRecordCount
        + SystemOutputContaminatedRecordCount
        + ExternalOverlapPossibleRecordCount
        + UnknownRecordCount);

    /// <summary>
    /// Rejects negative counts. Agreement with event, segment, classification,
    /// and qualified-segment cardinalities belongs to the composer.
    /// </summary>
    public void Validate()
    {
        // A negative value in any bucket throws the same exception, which always names
        // CleanRecordCount whichever count was negative. Counts of zero are accepted, so an
        // all-zero snapshot passes.
        if (CleanRecordCount < 0 || SystemOutputContaminatedRecordCount < 0
            || ExternalOverlapPossibleRecordCount < 0 || UnknownRecordCount < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(CleanRecordCount));
        }
    }
}

/// <summary>
/// Accepted atomic export of one qualified monitoring generation's presence,
/// not a provider journal. It is internally complete: statistics and every
/// event, segment, and assigned sound classification carry coherent snapshots.
/// <para>
/// Factory normalization stores null collections as empty, defensively copies
/// all non-null input sequences at the public boundary, rejects null elements
/// and null statistics, validates the statistics and then all children in
/// declaration and enumeration order, and returns an independent export value.
/// </para>
/// </summary>
public sealed record MonitoringExportContaminationSnapshot(
    ImmutableArray<NoiseEventContaminationSnapshot> Events,
    ImmutableArray<MonitoringSegmentContaminationSnapshot> Segments,
    ImmutableArray<SoundClassificationContaminationSnapshot> Classifications,
    MonitoringStatisticsContaminationSnapshot Statistics)
{
    /// <summary>
    /// Creates and validates an independent, normalized export value from
    /// caller-provided ordered collections.
    /// </summary>
    /// <param name="events">Complete event snapshots. Null means empty.</param>
    /// <param name="segments">Complete segment snapshots. Null means empty.</param>
    /// <param name="classifications">Complete classification snapshots. Null means empty.</param>
    /// <param name="statistics">Total qualified-record statistics. Must not be null.</param>
    public static MonitoringExportContaminationSnapshot Create(
        IEnumerable<NoiseEventContaminationSnapshot>? events,
        IEnumerable<MonitoringSegmentContaminationSnapshot>? segments,
        IEnumerable<SoundClassificationContaminationSnapshot>? classifications,
        MonitoringStatisticsContaminationSnapshot statistics)
    {
        // Statistics are checked before any caller sequence is enumerated. A bad count fails
        // without consuming lazy or single-use inputs.
        statistics.Validate();
        // Collections are frozen in declaration order: events, then segments, then
        // classifications. The first failure stops the rest, so a bad event hides any segment
        // error.
        var eventSnapshots = Freeze(events, static item => item.Validate());
        var segmentSnapshots = Freeze(segments, static item => item.Validate());
        var classificationSnapshots = Freeze(classifications, static item => item.Validate());
        return new MonitoringExportContaminationSnapshot(
            eventSnapshots,
            segmentSnapshots,
            classificationSnapshots,
            statistics);
    }

    private static ImmutableArray<T> Freeze<T>(
        IEnumerable<T>? source,
        Action<T> validate)
        where T : class
    {
        IEnumerable<T> values = source ?? Array.Empty<T>();
        // Both Select stages are lazy, and ToImmutableArray drives them together in one pass over
        // the source. Each item is null-checked, then validated, before the next is read. For [a,
        // null, b], a is validated, then the null throws, and b is never read.
        return values.Select(static item => item
            ?? throw new ArgumentException("Snapshots cannot contain null.", nameof(source))).Select(item =>
            {
                // The item is validated as it is copied. Valid items come back as the same
                // instances, so the export shares those immutable snapshot objects with the caller
                // but not the collections that held them.
                validate(item);
                return item;
            }).ToImmutableArray();
    }
}
