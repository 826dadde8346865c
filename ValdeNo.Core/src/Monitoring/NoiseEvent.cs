/*
 * Builds an immutable record of a finished noise event and refuses to construct one whose parts
 * disagree. The event holds its wall-clock and monotonic bounds, level summary, device,
 * calibration and rule snapshots, evidence references, classifications and metadata. The shorter
 * constructor derives legacy metadata from the same four timestamps and delegates to the full
 * constructor. The full constructor validates in a fixed order: bounds, nulls, calibration against
 * device, statuses, timeline, samples, then evidence against the recorded write outcome. Several
 * getters read straight through to Metadata, so those values come only from the metadata instance
 * passed in.
 */
using System.Collections.Immutable;
using ValdeNo.Core.Audio;
using ValdeNo.Core.Calibration;
using ValdeNo.Core.Devices;
using ValdeNo.Core.Primitives;
using ValdeNo.Core.Rules;
using ValdeNo.Core.Time;

namespace ValdeNo.Core.Monitoring;

/// <summary>
/// A completed immutable forensic noise event retained in inventory.
/// </summary>
public sealed record NoiseEvent
{
    /// <summary>Creates a legacy event without modern metadata.</summary>
    public NoiseEvent(
        NoiseEventId id,
        MonitoringSessionId sessionId,
        DateTimeOffset startedAtUtc,
        DateTimeOffset endedAtUtc,
        MonotonicTimestamp startedAt,
        MonotonicTimestamp endedAt,
        EventLevelSummary levels,
        AudioDeviceSnapshot device,
        CalibrationState calibration,
        NoiseRuleSnapshot rules,
        ImmutableArray<EvidenceReference> evidence,
        ImmutableArray<SoundClassification> classifications)
        : this(
            id,
            sessionId,
            startedAtUtc,
            endedAtUtc,
            startedAt,
            endedAt,
            levels,
            device,
            calibration,
            rules,
            evidence,
            classifications,
            NoiseEventMetadata.LegacyNotProvided(
                startedAtUtc,
                startedAt,
                endedAtUtc,
                endedAt))
    {
    }

    /// <summary>
    /// Completes an event and validates that evidence and summary use the
    /// completed device and calibration snapshots.
    /// </summary>
    public NoiseEvent(
        NoiseEventId id,
        MonitoringSessionId sessionId,
        DateTimeOffset startedAtUtc,
        DateTimeOffset endedAtUtc,
        MonotonicTimestamp startedAt,
        MonotonicTimestamp endedAt,
        EventLevelSummary levels,
        AudioDeviceSnapshot device,
        CalibrationState calibration,
        NoiseRuleSnapshot rules,
        ImmutableArray<EvidenceReference> evidence,
        ImmutableArray<SoundClassification> classifications,
        NoiseEventMetadata metadata)
    {
        // Only the monotonic pair is ordered here, and equal values pass, so a zero-length event
        // is accepted; the wall-clock pair is never compared to each other.
        if (endedAt < startedAt)
        {
            throw new ArgumentOutOfRangeException(
                nameof(endedAt),
                endedAt,
                "An event cannot end before it starts on the monotonic clock.");
        }

        // These null checks must precede the calibration and status checks below, which
        // dereference levels, device and calibration.
        ArgumentNullException.ThrowIfNull(levels);
        ArgumentNullException.ThrowIfNull(device);
        ArgumentNullException.ThrowIfNull(calibration);
        ArgumentNullException.ThrowIfNull(rules);
        ArgumentNullException.ThrowIfNull(metadata);
        // IsValidFor decides whether this calibration may be stored with the given device
        // snapshot; a mismatch rejects the event.
        if (!calibration.IsValidFor(device))
        {
            throw new ArgumentException(
                "An event calibration must belong to its persisted device snapshot.",
                nameof(calibration));
        }
        // ValidateSamples later requires the same status on every retained sample, so the summary,
        // the samples and the calibration all share one status.
        if (levels.CalibrationStatus != calibration.Status)
        {
            throw new ArgumentException(
                "Event level and calibration statuses must match.",
                nameof(levels));
        }

        // Some properties are set before validation finishes, but any later throw aborts
        // construction, so a half-checked event is never returned.
        Id = id;
        SessionId = sessionId;
        // The values returned by DomainGuard.Utc are stored and then passed to ValidateTimeline,
        // so the timeline is compared against the guarded values rather than the raw arguments.
        StartedAtUtc = DomainGuard.Utc(startedAtUtc, nameof(startedAtUtc));
        EndedAtUtc = DomainGuard.Utc(endedAtUtc, nameof(endedAtUtc));
        StartedAt = startedAt;
        EndedAt = endedAt;
        ValidateTimeline(
            metadata.Timeline,
            StartedAtUtc,
            StartedAt,
            EndedAtUtc,
            EndedAt);
        // The metadata samples are not normalized like the arrays below; only their calibration
        // status is checked.
        ValidateSamples(metadata.LevelSamples, calibration.Status);
        // Normalization must happen before ValidateEvidenceOutcome, which enumerates, indexes and
        // tests IsEmpty on these arrays.
        var evidenceReferences = Normalize(evidence, nameof(evidence));
        var soundClassifications = Normalize(
            classifications,
            nameof(classifications));
        ValidateEvidenceOutcome(
            metadata,
            evidenceReferences,
            soundClassifications,
            device,
            startedAt,
            endedAt);

        // The remaining properties are assigned only after every check has passed.
        Levels = levels;
        Device = device;
        Calibration = calibration;
        Rules = rules;
        Evidence = evidenceReferences;
        Classifications = soundClassifications;
        Metadata = metadata;
    }

    /// <summary>Gets the stable identifier.</summary>
    public NoiseEventId Id { get; }

    /// <summary>Gets the owning monitoring session.</summary>
    public MonitoringSessionId SessionId { get; }

    /// <summary>Gets the UTC wall-clock event start.</summary>
    public DateTimeOffset StartedAtUtc { get; }

    /// <summary>Gets the UTC wall-clock event end.</summary>
    public DateTimeOffset EndedAtUtc { get; }

    /// <summary>Gets the monotonic event start.</summary>
    public MonotonicTimestamp StartedAt { get; }

    /// <summary>Gets the monotonic event end.</summary>
    public MonotonicTimestamp EndedAt { get; }

    /// <summary>Gets the event duration.</summary>
    public TimeSpan Duration => EndedAt.Elapsed - StartedAt.Elapsed;

    /// <summary>Gets calibrated event levels.</summary>
    public EventLevelSummary Levels { get; }

    /// <summary>Gets the completed device snapshot.</summary>
    public AudioDeviceSnapshot Device { get; }

    /// <summary>Gets the completed calibration snapshot.</summary>
    public CalibrationState Calibration { get; }

    /// <summary>Gets the completed rule snapshot.</summary>
    public NoiseRuleSnapshot Rules { get; }

    /// <summary>Gets references to retained forensic audio.</summary>
    public ImmutableArray<EvidenceReference> Evidence { get; }

    /// <summary>Gets any sound classifications attached to the event.</summary>
    public ImmutableArray<SoundClassification> Classifications { get; }

    /// <summary>Gets the descriptive event metadata.</summary>
    public NoiseEventMetadata Metadata { get; }

    /// <summary>Gets the event group identifier, when present.</summary>
    public EventGroupId? EventGroupId => Metadata.EventGroupId;

    /// <summary>Gets the event timeline.</summary>
    public EventTimelineSnapshot Timeline => Metadata.Timeline;

    /// <summary>Gets the event-trigger interpretation.</summary>
    public EventTriggerSnapshot Trigger => Metadata.Trigger;

    /// <summary>Gets the immutable event integrity state.</summary>
    public EventIntegrityState Integrity => Metadata.Integrity;

    /// <summary>Gets independent evidence-write status and failure diagnostics.</summary>
    public EvidenceWriteSnapshot EvidenceWrite => Metadata.EvidenceWrite;

    /// <summary>Gets the estimation provenance settings.</summary>
    public EstimationProvenanceSnapshot Estimation => Metadata.Estimation;

    /// <summary>Gets the retained level samples.</summary>
    public ImmutableArray<LevelSample> LevelSamples => Metadata.LevelSamples;

    /// <summary>
    /// A default ImmutableArray becomes Empty, so a default input yields no elements. A null
    /// element throws ArgumentNullException under the caller's parameter name; for example, [a,
    /// null] for evidence throws naming "evidence".
    /// </summary>
    private static ImmutableArray<T> Normalize<T>(
        ImmutableArray<T> values,
        string parameterName)
        where T : class
    {
        var result = values.IsDefault ? ImmutableArray<T>.Empty : values;
        foreach (var value in result)
        {
            ArgumentNullException.ThrowIfNull(value, parameterName);
        }

        return result;
    }

    /// <summary>
    /// All four values must match exactly. A single mismatch, such as a timeline end that differs
    /// from EndedAt, rejects the event.
    /// </summary>
    private static void ValidateTimeline(
        EventTimelineSnapshot timeline,
        DateTimeOffset startedAtUtc,
        MonotonicTimestamp startedAt,
        DateTimeOffset endedAtUtc,
        MonotonicTimestamp endedAt)
    {
        if (timeline.Started.OccurredAtUtc != startedAtUtc
            || timeline.Started.OccurredAt != startedAt
            || timeline.Ended.OccurredAtUtc != endedAtUtc
            || timeline.Ended.OccurredAt != endedAt)
        {
            throw new ArgumentException(
                "The event start/end fields must match the immutable metadata timeline.",
                nameof(timeline));
        }
    }

    /// <summary>
    /// An empty sample array passes. Otherwise every sample's status must equal the event's
    /// calibration status.
    /// </summary>
    private static void ValidateSamples(
        ImmutableArray<LevelSample> samples,
        CalibrationStatus calibrationStatus)
    {
        foreach (var sample in samples)
        {
            if (sample.CalibrationStatus != calibrationStatus)
            {
                throw new ArgumentException(
                    "Every retained level sample must use the event calibration status.",
                    nameof(samples));
            }
        }
    }

    private static void ValidateEvidenceOutcome(
        NoiseEventMetadata metadata,
        ImmutableArray<EvidenceReference> evidence,
        ImmutableArray<SoundClassification> classifications,
        AudioDeviceSnapshot device,
        MonotonicTimestamp startedAt,
        MonotonicTimestamp endedAt)
    {
        // Legacy metadata skips every evidence rule below, including format, bounds, ordering and
        // uniqueness.
        if (metadata.Availability == EventMetadataAvailability.LegacyNotProvided)
        {
            return;
        }
        var hasEvidence = !evidence.IsEmpty;
        // NotAttempted requires no evidence and no classifications. Failed requires no evidence.
        // Succeeded, PartiallySucceeded and Truncated require at least one reference. Any other
        // status value fails. For example, Failed with one reference throws.
        var outcomeMatches = metadata.EvidenceWrite.Status switch
        {
            EvidenceWriteStatus.NotAttempted => !hasEvidence
                && classifications.IsEmpty,
            EvidenceWriteStatus.Succeeded => hasEvidence,
            EvidenceWriteStatus.Failed => !hasEvidence,
            EvidenceWriteStatus.PartiallySucceeded => hasEvidence,
            EvidenceWriteStatus.Truncated => hasEvidence,
            _ => false
        };
        if (!outcomeMatches)
        {
            throw new ArgumentException(
                "The modern evidence-write outcome must agree with the published evidence references.",
                nameof(evidence));
        }
        // Identifiers and relative paths are tracked separately, and either kind of repeat rejects
        // the event.
        var identifiers = new HashSet<EvidenceId>();
        // Paths compare ordinally and ignore case, so "a.wav" and "A.WAV" count as the same path.
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        EvidenceReference? previous = null;
        foreach (var reference in evidence)
        {
            // EvidenceStorageFormat.IsAcceptedFor decides which reference formats fit the device's
            // format.
            if (!EvidenceStorageFormat.IsAcceptedFor(
                reference.Format,
                device.Format))
            {
                throw new ArgumentException(
                    "Every evidence reference must use the event's frozen capture format or its evidence storage format.",
                    nameof(evidence));
            }
            // Both bounds are inclusive: a reference may start exactly at startedAt and end
            // exactly at endedAt.
            if (reference.StartedAt < startedAt || reference.EndedAt > endedAt)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(evidence),
                    "Every evidence reference must remain inside the event's monotonic timeline.");
            }
            // Only the immediately preceding reference is checked. Touching segments pass: if the
            // previous one ends at T and the next starts at T, there is no error. Gaps between
            // segments are allowed here.
            if (previous is not null && reference.StartedAt < previous.EndedAt)
            {
                throw new ArgumentException(
                    "Evidence references must be ordered and cannot overlap.",
                    nameof(evidence));
            }
            // Because of short-circuiting, a duplicate Id throws before its path is recorded.
            // Either duplicate leads to the same exception.
            if (!identifiers.Add(reference.Id)
                || !paths.Add(reference.RelativePath))
            {
                throw new ArgumentException(
                    "Evidence identifiers and relative paths must be unique inside an event.",
                    nameof(evidence));
            }
            previous = reference;
        }
        // The switch above guarantees at least one reference when the status is Succeeded, so
        // evidence[0] and evidence[^1] below are always in range.
        if (metadata.EvidenceWrite.Status == EvidenceWriteStatus.Succeeded)
        {
            // The EvidenceIncomplete integrity flag relaxes only the three continuity checks that
            // follow. The format, bounds, ordering and uniqueness checks above still apply.
            var continuityDeferred = metadata.Integrity.HasFlag(
                EventIntegrityState.EvidenceIncomplete);
            if (evidence[0].StartedAt != startedAt && !continuityDeferred)
            {
                throw new ArgumentException(
                    "Successful evidence must begin at the retained event's first PCM frame.",
                    nameof(evidence));
            }
            // Each segment must start exactly where the one before it ended. For example,
            // [S,10],[10,20],[20,E] passes, while [S,10],[12,E] throws unless continuity is
            // deferred.
            for (var index = 1; index < evidence.Length; index++)
            {
                if (evidence[index].StartedAt != evidence[index - 1].EndedAt
                    && !continuityDeferred)
                {
                    throw new ArgumentException(
                        "Successful evidence segments must form one continuous PCM interval.",
                        nameof(evidence));
                }
            }
            // Together with the first-frame check, this makes successful, non-deferred evidence
            // cover exactly the monotonic span from startedAt to endedAt.
            if (evidence[^1].EndedAt != endedAt && !continuityDeferred)
            {
                throw new ArgumentException(
                    "Complete successful evidence must end at the event's final retained PCM frame.",
                    nameof(evidence));
            }
        }
    }
}
