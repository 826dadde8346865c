using System.Collections.Immutable;
using ValdeNo.Core.Calibration;
using ValdeNo.Core.Devices;
using ValdeNo.Core.Audio;
using ValdeNo.Core.Levels;
using ValdeNo.Core.Monitoring;
using ValdeNo.Core.Rules;
using ValdeNo.Core.Time;

namespace ValdeNo.Application.Events;

/// <summary>
/// A persistence-ready estimate of one completed dominant-sound event.
/// </summary>
/// <remarks>
/// The draft already contains the byte-exact evidence blocks. An outer monitoring
/// service still writes them to durable storage and converts this draft to one
/// <see cref="NoiseEvent"/> with the resulting <see cref="EvidenceReference"/> values.
/// </remarks>
public sealed record EventRecordingDraft
{
    /// <summary>Initializes a completed draft from already-aligned immutable snapshots.</summary>
    /// <param name="id">A caller-owned, opaque, non-empty immutable event identifier.</param>
    /// <param name="eventGroupId">A caller-owned opaque, non-empty grouping identifier for this episode.</param>
    /// <param name="continuesExistingGroup">True when this event continues an existing event group.</param>
    /// <param name="levels">The aggregate dB estimates, using the calibration status of <paramref name="calibration"/>.</param>
    /// <param name="device">The exact input device and format snapshot for the observations.</param>
    /// <param name="calibration">The read-only calibration snapshot (which may be uncalibrated).</param>
    /// <param name="rules">The frozen rule snapshot that applied to the event.</param>
    /// <param name="timeline">The event-level start and end times.</param>
    /// <param name="trigger">The first qualifying threshold crossing.</param>
    /// <param name="baseIntegrity">Captured integrity; it must not already carry the evidence write-failure flag.</param>
    /// <param name="estimation">Immutable estimation and correction provenance.</param>
    /// <param name="levelSamples">Ordered captured level samples for the evidence curve.</param>
    /// <param name="evidenceSegments">At least one planned byte-exact evidence segment, in capture order.</param>
    /// <param name="monitoredHighNoiseOccurrenceId">The resolved high-noise occurrence identifier for a monitored-ID rule.</param>
    public EventRecordingDraft(
        NoiseEventId id,
        EventGroupId eventGroupId,
        bool continuesExistingGroup,
        EventLevelSummary levels,
        AudioDeviceSnapshot device,
        CalibrationState calibration,
        NoiseRuleSnapshot rules,
        EventTimelineSnapshot timeline,
        EventTriggerSnapshot trigger,
        EventIntegrityState baseIntegrity,
        EstimationProvenanceSnapshot estimation,
        ImmutableArray<LevelSample> levelSamples,
        ImmutableArray<EvidenceSegment> evidenceSegments,
        Guid? monitoredHighNoiseOccurrenceId = null)
    {
        ArgumentNullException.ThrowIfNull(levels);
        ArgumentNullException.ThrowIfNull(device);
        ArgumentNullException.ThrowIfNull(calibration);
        ArgumentNullException.ThrowIfNull(rules);
        ArgumentNullException.ThrowIfNull(timeline);
        ArgumentNullException.ThrowIfNull(trigger);
        ArgumentNullException.ThrowIfNull(estimation);
        // An empty Guid is rejected so that every draft, and its group, has a usable identity.
        if (id.Value == Guid.Empty)
        {
            throw new ArgumentException("A persistence draft requires a non-empty event identifier.", nameof(id));
        }
        if (eventGroupId.Value == Guid.Empty)
        {
            throw new ArgumentException("A persistence draft requires a non-empty event-group identifier.", nameof(eventGroupId));
        }
        Guid? monitored = monitoredHighNoiseOccurrenceId;
        // A null occurrence id means there is no correlation. A present id must not be empty.
        if (monitored.HasValue && monitored.GetValueOrDefault() == Guid.Empty)
        {
            throw new ArgumentException(
                "A monitored high-noise occurrence correlation requires a non-empty identifier.",
                nameof(monitoredHighNoiseOccurrenceId));
        }

        // The calibration must be valid for the exact device snapshot. The level summary must also
        // carry the same calibration status. Together these keep dB figures and their calibration
        // claim consistent.
        if (!calibration.IsValidFor(device))
        {
            throw new ArgumentException("The draft calibration must belong to its frozen device snapshot.", nameof(calibration));
        }
        if (levels.CalibrationStatus != calibration.Status)
        {
            throw new ArgumentException(
                "The draft level summary must use the frozen calibration status.",
                nameof(levels));
        }
        // The write-failure flag belongs only to the persistence outcome. Accepting it here would
        // let CreateMetadata report a failure even when the write succeeded.
        if (baseIntegrity.HasFlag(EventIntegrityState.EvidenceWriteFailed))
        {
            throw new ArgumentException(
                "A pending draft cannot claim an evidence write failure before the persistence service reports an outcome.",
                nameof(baseIntegrity));
        }
        // Legacy "not provided" provenance is only acceptable for old records. A newly built draft
        // must carry captured provenance.
        if (estimation.IsLegacyNotProvided)
        {
            throw new ArgumentException(
                "A current persistence draft requires captured estimation provenance.",
                nameof(estimation));
        }

        // Both arrays are normalized before the emptiness check, so a default array counts as
        // empty and is rejected. A null element throws, reported under the name of its parameter.
        ImmutableArray<LevelSample> samples = Normalize(levelSamples, nameof(levelSamples));
        ImmutableArray<EvidenceSegment> evidence = Normalize(evidenceSegments, nameof(evidenceSegments));
        // At least one sample and one planned segment are required. The Complete rule in
        // finalization compares against this count, and Incomplete needs at least one segment.
        if (samples.IsEmpty || evidence.IsEmpty)
        {
            throw new ArgumentException("A persisted event draft requires curve samples and byte-exact evidence segments.");
        }

        Id = id;
        EventGroupId = eventGroupId;
        ContinuesExistingGroup = continuesExistingGroup;
        Levels = levels;
        Device = device;
        Calibration = calibration;
        Rules = rules;
        Timeline = timeline;
        Trigger = trigger;
        BaseIntegrity = baseIntegrity;
        Estimation = estimation;
        LevelSamples = samples;
        EvidenceSegments = evidence;
        MonitoredHighNoiseOccurrenceId = monitoredHighNoiseOccurrenceId;
    }

    /// <summary>Gets the opaque immutable event identifier.</summary>
    public NoiseEventId Id { get; }

    /// <summary>Gets the opaque episode identifier.</summary>
    public EventGroupId EventGroupId { get; }

    /// <summary>Gets whether this event continues an existing event group.</summary>
    public bool ContinuesExistingGroup { get; }

    /// <summary>Gets the immutable event level summary.</summary>
    public EventLevelSummary Levels { get; }

    /// <summary>Gets the complete frozen source-device snapshot.</summary>
    public AudioDeviceSnapshot Device { get; }

    /// <summary>Gets the immutable calibration snapshot bound to <see cref="Device"/>.</summary>
    public CalibrationState Calibration { get; }

    /// <summary>Gets the frozen rule snapshot.</summary>
    public NoiseRuleSnapshot Rules { get; }

    /// <summary>Gets the event's start and end anchors.</summary>
    public EventTimelineSnapshot Timeline { get; }

    /// <summary>Gets the event's first qualifying crossing.</summary>
    public EventTriggerSnapshot Trigger { get; }

    /// <summary>
    /// Gets already-captured event integrity without the write-failure flag.
    /// The outer service combines this with the actual evidence-write outcome.
    /// </summary>
    public EventIntegrityState BaseIntegrity { get; }

    /// <summary>Gets estimation and correction provenance captured with this draft.</summary>
    public EstimationProvenanceSnapshot Estimation { get; }

    /// <summary>Gets the immutable evidence-curve samples.</summary>
    public ImmutableArray<LevelSample> LevelSamples { get; }

    /// <summary>Gets captured blocks in chronological planned-file order.</summary>
    public ImmutableArray<EvidenceSegment> EvidenceSegments { get; }

    /// <summary>Gets the optional monitored-ID rule occurrence correlation.</summary>
    public Guid? MonitoredHighNoiseOccurrenceId { get; }

    /// <summary>
    /// Creates the final metadata, adding the <see cref="EventIntegrityState.EvidenceWriteFailed"/>
    /// and <see cref="EventIntegrityState.EvidenceIncomplete"/> flags when the evidence write failed.
    /// </summary>
    public NoiseEventMetadata CreateMetadata(EvidenceWriteSnapshot evidenceWrite)
    {
        ArgumentNullException.ThrowIfNull(evidenceWrite);
        // NotDetermined is refused here as well as in finalization. Metadata is therefore never
        // built from an unresolved write state, even when this method is called directly.
        if (evidenceWrite.Status == EvidenceWriteStatus.NotDetermined)
        {
            throw new ArgumentException(
                "A modern draft cannot be persisted with a legacy evidence-write state.",
                nameof(evidenceWrite));
        }
        EventIntegrityState integrity = BaseIntegrity;
        // The write-failure and evidence-incomplete flags are added only from the reported
        // outcome. The constructor rejects a base integrity that already claims a write failure,
        // so this is the single place that flag is set.
        if (evidenceWrite.HasFailure)
        {
            integrity = integrity
                | EventIntegrityState.EvidenceWriteFailed
                | EventIntegrityState.EvidenceIncomplete;
        }
        return new NoiseEventMetadata(
            EventGroupId,
            Timeline,
            Trigger,
            integrity,
            evidenceWrite,
            Estimation,
            LevelSamples,
            MonitoredHighNoiseOccurrenceId);
    }

    /// <summary>Creates the final immutable aggregate from written, byte-exact evidence references.</summary>
    public NoiseEvent ToNoiseEvent(
        MonitoringSessionId sessionId,
        ImmutableArray<EvidenceReference> evidence,
        ImmutableArray<SoundClassification> classifications,
        EvidenceWriteSnapshot evidenceWrite)
    {
        ArgumentNullException.ThrowIfNull(evidenceWrite);
        // A default array is treated as empty, so a caller that passes default gets the same
        // checks as an empty result instead of an exception from enumeration.
        ImmutableArray<EvidenceReference> written = evidence.IsDefault ? [] : evidence;
        // Validation runs before the event is built, so a mismatched reference set throws and
        // never produces a NoiseEvent.
        ValidateEvidenceFinalization(written, evidenceWrite);
        return new NoiseEvent(
            Id,
            sessionId,
            Timeline.Started.OccurredAtUtc,
            Timeline.Ended.OccurredAtUtc,
            Timeline.Started.OccurredAt,
            Timeline.Ended.OccurredAt,
            Levels,
            Device,
            Calibration,
            Rules,
            written,
            classifications,
            CreateMetadata(evidenceWrite));
    }

    private void ValidateEvidenceFinalization(
        ImmutableArray<EvidenceReference> evidence,
        EvidenceWriteSnapshot write)
    {
        foreach (EvidenceReference reference in evidence)
        {
            ArgumentNullException.ThrowIfNull(reference, nameof(evidence));
        }

        // Each write status fixes how many references may come back. Complete needs exactly one
        // per planned segment. Incomplete needs at least one and fewer than planned, so 2
        // references for 3 segments passes, while 0 or 3 fail. Failed and NotExpected both need
        // none. Any other status, including NotDetermined, fails.
        bool evidenceCountMatchesOutcome = write.Status switch
        {
            EvidenceWriteStatus.NotExpected => evidence.IsEmpty,
            EvidenceWriteStatus.Complete => evidence.Length == EvidenceSegments.Length,
            EvidenceWriteStatus.Failed => evidence.IsEmpty,
            EvidenceWriteStatus.Incomplete => evidence.Length > 0 && evidence.Length < EvidenceSegments.Length,
            _ => false,
        };
        if (!evidenceCountMatchesOutcome)
        {
            throw new ArgumentException(
                "The evidence-write outcome must account for every planned evidence segment.",
                nameof(evidence));
        }

        // The segment cursor only moves forward and is shared across references. A reference may
        // skip unmatched planned segments, but it can never match one that is earlier than, or the
        // same as, an earlier match. This keeps the references in capture order and stops two
        // references from claiming the same segment.
        int segmentIndex = 0;
        foreach (EvidenceReference reference in evidence)
        {
            bool planned = false;
            while (segmentIndex < EvidenceSegments.Length)
            {
                EvidenceSegment segment = EvidenceSegments[segmentIndex++];
                // A match is by format and by outer time span only. The start comes from the first
                // block and the end from the last block, so a segment's Blocks must never be empty
                // here.
                if (reference.Format == segment.Format &&
                    reference.StartedAt == segment.Blocks[0].StartedAt &&
                    reference.EndedAt == segment.Blocks[^1].EndedAt)
                {
                    planned = true;
                    break;
                }
            }
            // When the cursor runs past the last segment without a match, the reference is
            // rejected, even if it would have matched an earlier segment.
            if (!planned)
            {
                throw new ArgumentException(
                    "Each evidence reference must identify one planned segment in capture order.",
                    nameof(evidence));
            }
        }
    }

    /// <summary>
    /// Turns a default array into an empty one and rejects null elements. Order and duplicates are
    /// kept as given.
    /// </summary>
    private static ImmutableArray<T> Normalize<T>(ImmutableArray<T> values, string parameterName)
        where T : class
    {
        ImmutableArray<T> normalized = values.IsDefault ? [] : values;
        foreach (T value in normalized)
        {
            ArgumentNullException.ThrowIfNull(value, parameterName);
        }
        return normalized;
    }
}

/// <summary>
/// The outcome of supplying a block to <see cref="EventRecordingCoordinator"/>.
/// </summary>
public sealed record EventRecordingResult
{
    /// <summary>Initializes a result and validates the coordinator-replacement contract.</summary>
    /// <param name="completedDrafts">Zero or more completed drafts ready for durable write.</param>
    /// <param name="requiresNewCoordinator">True when a format change requires the caller to create a new coordinator.</param>
    /// <param name="discontinuityReason">The dropped-frames reason, present only when a new coordinator is required.</param>
    public EventRecordingResult(
        ImmutableArray<EventRecordingDraft> completedDrafts,
        bool requiresNewCoordinator,
        InputUnavailableReason? discontinuityReason)
    {
        // A default array is stored as empty, so callers can enumerate CompletedDrafts without
        // checking IsDefault.
        ImmutableArray<EventRecordingDraft> drafts = completedDrafts.IsDefault ? [] : completedDrafts;
        foreach (EventRecordingDraft draft in drafts)
        {
            ArgumentNullException.ThrowIfNull(draft, nameof(completedDrafts));
        }
        // A coordinator switch is valid only when paired with the DroppedFrames reason. Any other
        // reason, or none, throws.
        if (requiresNewCoordinator && discontinuityReason != InputUnavailableReason.DroppedFrames)
        {
            throw new ArgumentException(
                "A format change must be represented as a dropped-frame discontinuity before a new coordinator is created.",
                nameof(discontinuityReason));
        }
        // Without a switch, the reason must be null, so the two fields always agree.
        if (!requiresNewCoordinator && discontinuityReason.HasValue)
        {
            throw new ArgumentException(
                "A discontinuity reason is emitted only when the caller must create a new coordinator.",
                nameof(discontinuityReason));
        }

        CompletedDrafts = drafts;
        RequiresNewCoordinator = requiresNewCoordinator;
        DiscontinuityReason = discontinuityReason;
    }

    /// <summary>Gets the completed drafts ready for durable write.</summary>
    public ImmutableArray<EventRecordingDraft> CompletedDrafts { get; }

    /// <summary>Gets whether the caller must create a new coordinator.</summary>
    public bool RequiresNewCoordinator { get; }

    /// <summary>Gets the discontinuity reason when a new coordinator is required.</summary>
    public InputUnavailableReason? DiscontinuityReason { get; }

    /// <summary>A result that completed no drafts and requires no coordinator switch.</summary>
    public static EventRecordingResult Empty { get; } = new([], false, null);
}
