using System.Collections.Immutable;
using ValdeNo.Application.Classification;
using ValdeNo.Application.Review;
using ValdeNo.Core.Monitoring;

namespace ValdeNo.Application.Export;

/// <summary>
/// Represents all local facts included in a sound-response-history export.
/// </summary>
/// <remarks>
/// Event order is fixed independently of database enumeration so identical
/// facts produce identical exports.
/// </remarks>
public sealed record ExportSnapshot
{
    /// <summary>
    /// Creates a canonical, read-only snapshot without user reviews.
    /// </summary>
    /// <param name="range"> The exact requested history range. </param>
    /// <param name="sessions"> The monitoring sessions overlapping the range. </param>
    /// <param name="events"> The noise events overlapping the range. </param>
    /// <param name="systemGaps"> The explicit non-monitoring intervals inside the range. </param>
    /// <param name="classificationRevisions"> The immutable automatic-analysis evidence. </param>
    /// <exception cref="ArgumentNullException">
    /// Thrown when <paramref name="range"/> or one of the collections is <see langword="null"/>.
    /// </exception>
    /// <exception cref="ArgumentException">
    /// Thrown when a collection contains an explicit null entry or when the
    /// supplied sessions, events, system gaps, and revisions do not form one
    /// closed complete export model.
    /// </exception>
    public ExportSnapshot(
        ExportSnapshotRange range,
        IEnumerable<MonitoringSession> sessions,
        IEnumerable<NoiseEvent> events,
        IEnumerable<SystemGap> systemGaps,
        IEnumerable<EventClassificationRevision> classificationRevisions)
        : this(range, sessions, events, systemGaps, classificationRevisions, [])
    {
    }

    /// <summary>
    /// Creates a canonical, read-only snapshot with optional user reviews.
    /// </summary>
    /// <param name="range"> The exact requested history range. </param>
    /// <param name="sessions"> The monitoring sessions overlapping the range. </param>
    /// <param name="events"> The noise events overlapping the range. </param>
    /// <param name="systemGaps"> The explicit non-monitoring intervals inside the range. </param>
    /// <param name="classificationRevisions"> The immutable automatic-analysis evidence. </param>
    /// <param name="reviewRevisions"> The immutable user-review revisions for the events. </param>
    /// <exception cref="ArgumentNullException">
    /// Thrown when <paramref name="range"/> or one of the collections is <see langword="null"/>.
    /// </exception>
    /// <exception cref="ArgumentException">
    /// Thrown when a collection contains an explicit null entry or when the
    /// supplied sessions, events, system gaps, and revisions do not form one
    /// closed complete export model.
    /// </exception>
    public ExportSnapshot(
        ExportSnapshotRange range,
        IEnumerable<MonitoringSession> sessions,
        IEnumerable<NoiseEvent> events,
        IEnumerable<SystemGap> systemGaps,
        IEnumerable<EventClassificationRevision> classificationRevisions,
        IEnumerable<EventReviewRevision> reviewRevisions)
    {
        // All null checks run before any collection is enumerated, so a null argument is reported
        // without consuming the other sequences.
        ArgumentNullException.ThrowIfNull(range);
        ArgumentNullException.ThrowIfNull(sessions);
        ArgumentNullException.ThrowIfNull(events);
        ArgumentNullException.ThrowIfNull(systemGaps);
        ArgumentNullException.ThrowIfNull(classificationRevisions);
        ArgumentNullException.ThrowIfNull(reviewRevisions);

        Range = range;
        // The tie-break on identity makes the order total when two sessions share a start time.
        // Identical facts supplied in any enumeration order then give identical arrays. OrderBy is
        // stable, but stability alone would keep the input order for ties.
        Sessions = Normalize(sessions, nameof(sessions))
            .OrderBy(session => session.StartedAtUtc)
            .ThenBy(session => session.Id.Value)
            .ToImmutableArray();
        Events = Normalize(events, nameof(events))
            .OrderBy(noiseEvent => noiseEvent.StartedAtUtc)
            .ThenBy(noiseEvent => noiseEvent.Id.Value)
            .ToImmutableArray();
        SystemGaps = Normalize(systemGaps, nameof(systemGaps))
            .OrderBy(gap => gap.StartedAtUtc)
            .ThenBy(gap => gap.Id.Value)
            .ToImmutableArray();
        // Grouped by event, then ascending revision number. For example, revisions numbered 2 and
        // 1 for event A and 1 for event B come out as A1, A2, B1 when A's identity value sorts
        // before B's. The final identity key only matters if numbers repeat, and validation
        // rejects that afterwards.
        ClassificationRevisions = Normalize(classificationRevisions, nameof(classificationRevisions))
            .OrderBy(revision => revision.EventId.Value)
            .ThenBy(revision => revision.RevisionNumber)
            .ThenBy(revision => revision.Id.Value)
            .ToImmutableArray();
        ReviewRevisions = Normalize(reviewRevisions, nameof(reviewRevisions))
            .OrderBy(revision => revision.EventId.Value)
            .ThenBy(revision => revision.RevisionNumber)
            .ThenBy(revision => revision.Id.Value)
            .ToImmutableArray();

        // Validation runs on the sorted arrays after all properties are assigned. A failure throws
        // from the constructor, so no partially checked snapshot escapes. The first violation
        // found decides which exception message is reported.
        ValidateGraph(
            Sessions,
            Events,
            SystemGaps,
            ClassificationRevisions,
            ReviewRevisions);
    }

    /// <summary>
    /// Gets the exact requested history range.
    /// </summary>
    public ExportSnapshotRange Range { get; }

    /// <summary>
    /// Gets monitoring sessions ordered by start and identity.
    /// </summary>
    public ImmutableArray<MonitoringSession> Sessions { get; }

    /// <summary>
    /// Gets noise events ordered by start and identity.
    /// </summary>
    public ImmutableArray<NoiseEvent> Events { get; }

    /// <summary>
    /// Gets intervals where monitoring was not active, ordered by start and
    /// identity.
    /// </summary>
    public ImmutableArray<SystemGap> SystemGaps { get; }

    /// <summary>
    /// Gets automatic-analysis evidence ordered by event, revision number, and
    /// identity.
    /// </summary>
    public ImmutableArray<EventClassificationRevision> ClassificationRevisions { get; }

    /// <summary>
    /// Gets user-review evidence ordered by event, revision number, and identity.
    /// </summary>
    public ImmutableArray<EventReviewRevision> ReviewRevisions { get; }

    /// <summary>
    /// Gets the events whose audio storage retention has deleted (or claimed for deletion); their
    /// records are kept and exported without the audio.
    /// </summary>
    public ImmutableHashSet<NoiseEventId> RetentionDeletedEventIds { get; init; } = [];

    /// <summary>
    /// Materializes each collection once and rejects null entries before the
    /// canonical snapshot is constructed.
    /// </summary>
    /// <typeparam name="T"> A reference-type fact included in an export snapshot. </typeparam>
    /// <param name="values"> The supplied read-only facts. </param>
    /// <param name="parameterName"> The constructor parameter name to document explicit null entries. </param>
    /// <returns> A stable immutable copy of the supplied facts. </returns>
    /// <exception cref="ArgumentNullException">
    /// Thrown when the supplied collection contains an explicit null entry.
    /// </exception>
    private static ImmutableArray<T> Normalize<T>(IEnumerable<T> values, string parameterName)
        where T : class
    {
        // Empty input yields an empty array rather than a default array, so callers can enumerate
        // every property without an IsDefault check.
        ImmutableArray<T>.Builder builder = ImmutableArray.CreateBuilder<T>();

        // The caller's sequence is enumerated exactly once here. A lazy or one-shot source is
        // therefore read a single time, and later changes to it do not reach the snapshot.
        foreach (var value in values)
        {
            // This throws ArgumentNullException, which derives from ArgumentException, so it
            // matches the documented ArgumentException for null entries. The parameter name is
            // that of the constructor argument, not "value".
            ArgumentNullException.ThrowIfNull(value, parameterName);
            builder.Add(value);
        }

        return builder.ToImmutable();
    }

    /// <summary>
    /// Preserves references between independently authoritative exported facts.
    /// </summary>
    /// <param name="sessions"> The canonical monitoring sessions. </param>
    /// <param name="events"> The canonical noise events. </param>
    /// <param name="systemGaps"> The canonical system gaps. </param>
    /// <param name="classificationRevisions"> The canonical analysis revisions. </param>
    /// <param name="reviewRevisions"> The canonical review revisions. </param>
    /// <exception cref="ArgumentException">
    /// Thrown when child facts reference an absent parent, identities are
    /// duplicated, or ordered revision numbers are duplicated within an event.
    /// </exception>
    private static void ValidateGraph(
        ImmutableArray<MonitoringSession> sessions,
        ImmutableArray<NoiseEvent> events,
        ImmutableArray<SystemGap> systemGaps,
        ImmutableArray<EventClassificationRevision> classificationRevisions,
        ImmutableArray<EventReviewRevision> reviewRevisions)
    {
        var sessionIdentities = new HashSet<MonitoringSessionId>();

        foreach (var session in sessions)
        {
            // Duplicates are detected by the identity type's equality, not by reference. The same
            // session object supplied twice is rejected too.
            if (!sessionIdentities.Add(session.Id))
            {
                throw new ArgumentException(
                    "The export snapshot contains duplicate session identifiers.",
                    nameof(sessions));
            }
        }

        var eventIdentities = new HashSet<NoiseEventId>();

        foreach (var noiseEvent in events)
        {
            // This lookup relies on every session identity already being collected, so the session
            // loop must run before this one. Moving it later would reject every event.
            if (!sessionIdentities.Contains(noiseEvent.SessionId))
            {
                throw new ArgumentException(
                    "Every exported event must belong to an exported session.",
                    nameof(events));
            }

            // The parent check runs before the duplicate check. An event that is both orphaned and
            // duplicated reports the missing session.
            if (!eventIdentities.Add(noiseEvent.Id))
            {
                throw new ArgumentException(
                    "The export snapshot contains duplicate event identifiers.",
                    nameof(events));
            }
        }

        var systemGapIdentities = new HashSet<SystemGapId>();

        foreach (var gap in systemGaps)
        {
            // Gaps must belong to an exported session, just like events, but no gap is tied to an
            // event. Gap identities form their own set, separate from event identities.
            if (!sessionIdentities.Contains(gap.SessionId))
            {
                throw new ArgumentException(
                    "Every exported system gap must belong to an exported session.",
                    nameof(systemGaps));
            }

            if (!systemGapIdentities.Add(gap.Id))
            {
                throw new ArgumentException(
                    "The export snapshot contains duplicate system-gap identifiers.",
                    nameof(systemGaps));
            }
        }

        // Each analysis revision needs a unique identity and a unique per-event number. Both sets
        // are local to this loop, so a review may reuse an identity value of another type.
        var revisionIdentities = new HashSet<EventClassificationRevisionId>();
        var revisionNumbers = new HashSet<(NoiseEventId EventId, int RevisionNumber)>();

        foreach (var revision in classificationRevisions)
        {
            // Needs the complete event identity set, so the event loop must finish first. A
            // revision whose event lies outside the exported events is rejected rather than
            // dropped.
            if (!eventIdentities.Contains(revision.EventId))
            {
                throw new ArgumentException(
                    "Every exported analysis revision must belong to an exported event.",
                    nameof(classificationRevisions));
            }

            if (!revisionIdentities.Add(revision.Id))
            {
                throw new ArgumentException(
                    "The export snapshot contains duplicate analysis-revision identifiers.",
                    nameof(classificationRevisions));
            }

            // Revision numbers must be unique per event, not globally. Two events may each have
            // revision 1, but a second revision 1 for the same event throws even when its identity
            // differs.
            if (!revisionNumbers.Add((revision.EventId, revision.RevisionNumber)))
            {
                throw new ArgumentException(
                    "The export snapshot contains duplicate analysis-revision numbers for one event.",
                    nameof(classificationRevisions));
            }
        }

        var reviewIdentities = new HashSet<EventReviewRevisionId>();
        // A separate number set from analysis revisions. An event may have both analysis revision
        // 1 and review revision 1.
        var reviewRevisionNumbers = new HashSet<(NoiseEventId EventId, int RevisionNumber)>();

        foreach (var review in reviewRevisions)
        {
            // Reviews are checked against the same event set as analysis revisions. Omitting the
            // reviews (the five-argument constructor) yields an empty array and passes.
            if (!eventIdentities.Contains(review.EventId))
            {
                throw new ArgumentException(
                    "Every exported user-review revision must belong to an exported event.",
                    nameof(reviewRevisions));
            }

            if (!reviewIdentities.Add(review.Id))
            {
                throw new ArgumentException(
                    "The export snapshot contains duplicate user-review revision identifiers.",
                    nameof(reviewRevisions));
            }

            // Same rule as for analysis revisions: the pair of event identity and revision number
            // must be unique. Without it, the ordering by number would leave tied revisions
            // ordered only by identity.
            if (!reviewRevisionNumbers.Add((review.EventId, review.RevisionNumber)))
            {
                throw new ArgumentException(
                    "The export snapshot contains duplicate user-review revision numbers for one event.",
                    nameof(reviewRevisions));
            }
        }
    }
}

/// <summary>
/// Configures documented export maturity gates.
/// </summary>
public sealed record SoundResponseHistoryExportOptions
{
    /// <summary>
    /// Gets a value indicating whether the merchant requested a complete
    /// context-preserving export, including sessions without events and periods
    /// without valid monitoring capacity. Defaults to <c>false</c>.
    /// </summary>
    public bool IncludeCompleteHistory { get; init; }
    /// <summary>
    /// Gets a value indicating whether inferred multimedia labels and stored
    /// user title/body texts may be written to explicit content artifacts.
    /// Defaults to <c>false</c>.
    /// </summary>
    /// <remarks>
    /// Exported text is not sanitized or semantically understood. A user title
    /// or body can contain private audible speech, names, medical or financial
    /// details, and credentials from real life or a real service. This option
    /// therefore has a meaning only together with complete history and content is
    /// undefined for an event-isolated export.
    /// </remarks>
    public bool IncludeContentDisplayNames { get; init; }
    /// <summary>
    /// Validates explicit merchant opt-ins that change the exported dataset
    /// rather than rendering formatting.
    /// </summary>
    /// <exception cref="ArgumentException"> Display names were requested without complete history. </exception>
    public void Validate()
    {
        // Content names are only accepted together with complete history. Complete history alone,
        // or neither option, passes. Callers must invoke Validate themselves, since init setters
        // do not check this combination.
        if (IncludeContentDisplayNames && !IncludeCompleteHistory)
        {
            throw new ArgumentException(
                "Content display names require an explicit complete sound-response-history export.",
                nameof(IncludeContentDisplayNames));
        }
    }
}
