/*
 * A validated, immutable description of everything to be written into one local ZIP export. Each
 * shorter constructor chains into the seven-argument constructor, filling absent revision lists
 * with empty collections. That constructor checks and normalizes the destination path and copies
 * each input sequence into an ImmutableArray, rejecting null elements. It then cross-checks
 * identifiers and references between sessions, events, system gaps and revisions. The snapshot
 * constructor and the init-only properties are applied only after that validation has run, so
 * ValidateGraph never checks them.
 */
using System.Collections.Immutable;
using System.IO;
using ValdeNo.Application.Classification;
using ValdeNo.Application.Review;
using ValdeNo.Core.Monitoring;

namespace ValdeNo.Application.Export;

/// <summary>
/// Complete retained whole-event input for one local ZIP destination.
/// </summary>
public sealed record ExportPackageRequest
{
    /// <summary>
    /// This overload has no classification or review revisions and no selection range.
    /// </summary>
    public ExportPackageRequest(
        string destinationPath,
        IEnumerable<MonitoringSession> sessions,
        IEnumerable<NoiseEvent> events,
        IEnumerable<SystemGap> systemGaps)
        : this(
            destinationPath,
            sessions,
            events,
            systemGaps,
            [],
            [])
    {
    }

    /// <summary>
    /// The null check sits inside the first argument because the arguments after it dereference
    /// snapshot, and C# evaluates arguments left to right, so the throw runs before snapshot.Events
    /// is read.
    /// </summary>
    public ExportPackageRequest(
        string destinationPath,
        ExportSnapshot snapshot)
        : this(
            destinationPath,
            (snapshot ?? throw new ArgumentNullException(nameof(snapshot))).Sessions,
            snapshot.Events,
            snapshot.SystemGaps,
            snapshot.ClassificationRevisions,
            snapshot.ReviewRevisions,
            snapshot.Range)
    {
        // Assigned after the chained constructor finishes, so it replaces the empty default and is
        // not checked against Events.
        RetentionDeletedEventIds = snapshot.RetentionDeletedEventIds;
    }

    /// <summary>
    /// This overload supplies classification revisions but no review revisions.
    /// </summary>
    public ExportPackageRequest(
        string destinationPath,
        IEnumerable<MonitoringSession> sessions,
        IEnumerable<NoiseEvent> events,
        IEnumerable<SystemGap> systemGaps,
        IEnumerable<EventClassificationRevision> classificationRevisions,
        ExportSnapshotRange? selectionRange = null)
        : this(
            destinationPath,
            sessions,
            events,
            systemGaps,
            classificationRevisions,
            [],
            selectionRange)
    {
    }

    public ExportPackageRequest(
        string destinationPath,
        IEnumerable<MonitoringSession> sessions,
        IEnumerable<NoiseEvent> events,
        IEnumerable<SystemGap> systemGaps,
        IEnumerable<EventClassificationRevision> classificationRevisions,
        IEnumerable<EventReviewRevision> reviewRevisions,
        ExportSnapshotRange? selectionRange = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(destinationPath);
        ArgumentNullException.ThrowIfNull(sessions);
        ArgumentNullException.ThrowIfNull(events);
        ArgumentNullException.ThrowIfNull(systemGaps);
        ArgumentNullException.ThrowIfNull(classificationRevisions);
        ArgumentNullException.ThrowIfNull(reviewRevisions);

        // Relative paths are refused before GetFullPath, so the stored path never depends on the
        // process's current directory.
        if (!Path.IsPathFullyQualified(destinationPath))
        {
            throw new ArgumentException(
                "The export destination must be a fully qualified path.",
                nameof(destinationPath));
        }

        // GetFullPath collapses segments, so C:\exports\a\..\out.zip is stored as
        // C:\exports\out.zip.
        var normalizedDestination = Path.GetFullPath(destinationPath);

        // The comparison ignores case, so OUT.ZIP is accepted as well as out.zip.
        if (!string.Equals(
                Path.GetExtension(normalizedDestination),
                ".zip",
                StringComparison.OrdinalIgnoreCase))
        {
            throw new ArgumentException(
                "The export destination must use the .zip extension.",
                nameof(destinationPath));
        }

        if (string.IsNullOrEmpty(Path.GetFileName(normalizedDestination)))
        {
            throw new ArgumentException(
                "The export destination must name a ZIP file.",
                nameof(destinationPath));
        }

        DestinationPath = normalizedDestination;
        // Each input is enumerated exactly once here, so a lazy sequence is materialized at
        // construction and later changes to its source are not seen.
        Sessions = Normalize(sessions, nameof(sessions));
        Events = Normalize(events, nameof(events));
        SystemGaps = Normalize(systemGaps, nameof(systemGaps));
        ClassificationRevisions = Normalize(
            classificationRevisions,
            nameof(classificationRevisions));
        ReviewRevisions = Normalize(
            reviewRevisions,
            nameof(reviewRevisions));
        // The selection range is stored as given and is not compared against the timestamps of the
        // contents.
        SelectionRange = selectionRange;
        // Validation runs on the copied arrays, and because a failure throws from the constructor,
        // no partly valid request is ever returned.
        ValidateGraph(
            Sessions,
            Events,
            SystemGaps,
            ClassificationRevisions,
            ReviewRevisions);
    }

    public string DestinationPath { get; }

    public ImmutableArray<MonitoringSession> Sessions { get; }

    public ImmutableArray<NoiseEvent> Events { get; }

    public ImmutableArray<SystemGap> SystemGaps { get; }

    public ImmutableArray<EventClassificationRevision> ClassificationRevisions { get; }

    public ImmutableArray<EventReviewRevision> ReviewRevisions { get; }

    public ExportSnapshotRange? SelectionRange { get; }

    /// <summary>
    /// Events whose audio storage retention has deleted; they are exported as records only.
    /// </summary>
    public ImmutableHashSet<NoiseEventId> RetentionDeletedEventIds { get; init; } = [];

    /// <summary>
    /// Optional and init-only, null unless set with an object initializer, and not covered by
    /// ValidateGraph.
    /// </summary>
    public MonitoringExportContaminationSnapshot? MonitoringContamination
    {
        get;
        init;
    }

    /// <summary>
    /// Optional and init-only like MonitoringContamination, and not checked against the exported
    /// events.
    /// </summary>
    public SoundResponseHistoryExportPayload? SoundResponseHistory
    {
        get;
        init;
    }

    /// <summary>
    /// Copies the values into a builder and throws ArgumentNullException, naming the caller's
    /// parameter, at the first null element. An empty sequence yields an empty array.
    /// </summary>
    private static ImmutableArray<T> Normalize<T>(
        IEnumerable<T> values,
        string parameterName)
        where T : class
    {
        var builder = ImmutableArray.CreateBuilder<T>();

        foreach (var value in values)
        {
            ArgumentNullException.ThrowIfNull(value, parameterName);
            builder.Add(value);
        }

        return builder.ToImmutable();
    }

    /// <summary>
    /// The order of checks matters because each later collection is checked against the identifiers
    /// gathered before it. Sessions come first, events and system gaps are checked against
    /// sessions, and both revision kinds are checked against events.
    /// </summary>
    private static void ValidateGraph(
        ImmutableArray<MonitoringSession> sessions,
        ImmutableArray<NoiseEvent> events,
        ImmutableArray<SystemGap> systemGaps,
        ImmutableArray<EventClassificationRevision> classificationRevisions,
        ImmutableArray<EventReviewRevision> reviewRevisions)
    {
        var sessionIds = new HashSet<MonitoringSessionId>();

        foreach (var session in sessions)
        {
            if (!sessionIds.Add(session.Id))
            {
                throw new ArgumentException(
                    "The export snapshot contains duplicate session identifiers.",
                    nameof(sessions));
            }
        }

        var eventIds = new HashSet<NoiseEventId>();

        // Session membership is checked before uniqueness, so a duplicated event whose session is
        // missing reports the missing session.
        foreach (var noiseEvent in events)
        {
            if (!sessionIds.Contains(noiseEvent.SessionId))
            {
                throw new ArgumentException(
                    "Every exported event must belong to an exported session.",
                    nameof(events));
            }

            if (!eventIds.Add(noiseEvent.Id))
            {
                throw new ArgumentException(
                    "The export snapshot contains duplicate event identifiers.",
                    nameof(events));
            }
        }

        var systemGapIds = new HashSet<SystemGapId>();

        // System gaps are checked only against sessions and against one another, never against
        // events.
        foreach (var systemGap in systemGaps)
        {
            if (!sessionIds.Contains(systemGap.SessionId))
            {
                throw new ArgumentException(
                    "Every exported system gap must belong to an exported session.",
                    nameof(systemGaps));
            }

            if (!systemGapIds.Add(systemGap.Id))
            {
                throw new ArgumentException(
                    "The export snapshot contains duplicate system-gap identifiers.",
                    nameof(systemGaps));
            }
        }

        var revisionIds = new HashSet<EventClassificationRevisionId>();
        // A revision number must be unique within one event but not across events. For example,
        // revision 1 for event E and revision 1 for event F are accepted, while two revisions
        // numbered 1 for E are rejected.
        var eventRevisionPairs = new HashSet<(NoiseEventId EventId, int RevisionNumber)>();

        foreach (var revision in classificationRevisions)
        {
            if (!eventIds.Contains(revision.EventId))
            {
                throw new ArgumentException(
                    "Every exported analysis revision must belong to an exported event.",
                    nameof(classificationRevisions));
            }

            if (!revisionIds.Add(revision.Id))
            {
                throw new ArgumentException(
                    "The export snapshot contains duplicate analysis-revision identifiers.",
                    nameof(classificationRevisions));
            }

            if (!eventRevisionPairs.Add((revision.EventId, revision.RevisionNumber)))
            {
                throw new ArgumentException(
                    "The export snapshot contains duplicate analysis-revision numbers for one event.",
                    nameof(classificationRevisions));
            }
        }

        // Review revisions keep their own sets, so a review revision and a classification revision
        // may share the same number for the same event.
        var reviewRevisionIds = new HashSet<EventReviewRevisionId>();
        var reviewEventRevisionPairs = new HashSet<(NoiseEventId EventId, int RevisionNumber)>();

        foreach (var revision in reviewRevisions)
        {
            if (!eventIds.Contains(revision.EventId))
            {
                throw new ArgumentException(
                    "Every exported user-review revision must belong to an exported event.",
                    nameof(reviewRevisions));
            }

            if (!reviewRevisionIds.Add(revision.Id))
            {
                throw new ArgumentException(
                    "The export snapshot contains duplicate user-review revision identifiers.",
                    nameof(reviewRevisions));
            }

            if (!reviewEventRevisionPairs.Add((revision.EventId, revision.RevisionNumber)))
            {
                throw new ArgumentException(
                    "The export snapshot contains duplicate user-review revision numbers for one event.",
                    nameof(reviewRevisions));
            }
        }
    }
}
