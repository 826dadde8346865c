/*
 * Builds immutable provenance records for a noise event in one of two forms. A captured record
 * comes from the public constructor and needs a group id, complete timeline, trigger,
 * evidence-write and estimation snapshots, and at least one level sample. A legacy record comes
 * from LegacyNotProvided and carries only a legacy timeline. Both forms go through one private
 * constructor. It checks nulls and availability, normalizes the samples and enforces the rules of
 * its form. It then checks that the samples sit in order inside the timeline, and that the
 * integrity flags agree with the evidence-write outcome and with sample health.
 */
using System;
using System.Collections.Immutable;
using ValdeNo.Core.Time;

namespace ValdeNo.Core.Monitoring;

/// <summary>Event provenance. Legacy events explicitly mark unavailable sections.</summary>
public sealed record NoiseEventMetadata
{
    /// <summary>
    /// Always produces Captured metadata; the correlation id defaults to null, which passes
    /// validation, while an explicit Guid.Empty is rejected.
    /// </summary>
    public NoiseEventMetadata(
        EventGroupId eventGroupId,
        EventTimelineSnapshot timeline,
        EventTriggerSnapshot trigger,
        EventIntegrityState integrity,
        EvidenceWriteSnapshot evidenceWrite,
        EstimationProvenanceSnapshot estimation,
        ImmutableArray<LevelSample> levelSamples,
        Guid? monitoredHighNoiseOccurrenceId = null)
        : this(EventMetadataAvailability.Captured, eventGroupId, timeline, trigger, integrity,
            evidenceWrite, estimation, levelSamples, monitoredHighNoiseOccurrenceId)
    {
    }

    private NoiseEventMetadata(
        EventMetadataAvailability availability,
        EventGroupId? eventGroupId,
        EventTimelineSnapshot timeline,
        EventTriggerSnapshot trigger,
        EventIntegrityState integrity,
        EvidenceWriteSnapshot evidenceWrite,
        EstimationProvenanceSnapshot estimation,
        ImmutableArray<LevelSample> levelSamples,
        Guid? monitoredHighNoiseOccurrenceId)
    {
        // Guards against integers cast to undefined availability values, which would otherwise
        // fall into the legacy branch.
        if (!Enum.IsDefined(availability))
        {
            throw new ArgumentOutOfRangeException(nameof(availability), availability, "Unknown event metadata availability.");
        }

        ArgumentNullException.ThrowIfNull(timeline);
        ArgumentNullException.ThrowIfNull(trigger);
        ArgumentNullException.ThrowIfNull(evidenceWrite);
        ArgumentNullException.ThrowIfNull(estimation);
        // Unknown integrity bits are rejected before any consistency check reads the flags.
        ValidateIntegrity(integrity);

        // A default (uninitialized) array becomes empty here, so the later IsEmpty tests and loops
        // do not throw on it; null entries throw instead.
        var samples = Normalize(levelSamples, nameof(levelSamples));
        // A null id means no correlation and compares unequal to Guid.Empty, so only an explicit
        // empty Guid throws.
        if (monitoredHighNoiseOccurrenceId == Guid.Empty)
        {
            throw new ArgumentException("A monitored high-noise occurrence correlation requires a non-empty identifier.",
                nameof(monitoredHighNoiseOccurrenceId));
        }

        if (availability == EventMetadataAvailability.Captured)
        {
            if (eventGroupId is null || timeline.IsLegacyNotProvided || trigger.IsLegacyNotProvided ||
                evidenceWrite.Status == EvidenceWriteStatus.LegacyNotProvided || estimation.IsLegacyNotProvided)
            {
                throw new ArgumentException("Captured event metadata requires complete group, timeline, trigger, evidence, and estimation snapshots.");
            }

            if (samples.IsEmpty)
            {
                throw new ArgumentException("Captured event metadata requires at least one curve sample.", nameof(levelSamples));
            }
        }
        else if (eventGroupId is not null || !timeline.IsLegacyNotProvided || !trigger.IsLegacyNotProvided ||
            evidenceWrite.Status != EvidenceWriteStatus.LegacyNotProvided || !estimation.IsLegacyNotProvided ||
            !samples.IsEmpty || integrity != EventIntegrityState.None || monitoredHighNoiseOccurrenceId is not null)
        {
            // Legacy records must have no group id, samples, integrity flags or correlation, and
            // all snapshots, the timeline included, must be the legacy variants.
            throw new ArgumentException("Legacy metadata must retain only the explicit legacy timeline and no fabricated snapshot fields.");
        }

        // Runs after the form checks, so every captured sample is compared with a real timeline; a
        // legacy record has no samples and passes trivially.
        ValidateSampleInterval(samples, timeline);
        ValidateIntegrityConsistency(integrity, evidenceWrite, samples);

        Availability = availability;
        EventGroupId = eventGroupId;
        Timeline = timeline;
        Trigger = trigger;
        Integrity = integrity;
        EvidenceWrite = evidenceWrite;
        Estimation = estimation;
        LevelSamples = samples;
        MonitoredHighNoiseOccurrenceId = monitoredHighNoiseOccurrenceId;
    }

    /// <summary>
    /// Fixes every field except the four timeline values, so the result always meets the legacy
    /// branch of the private constructor's rules.
    /// </summary>
    public static NoiseEventMetadata LegacyNotProvided(
        DateTimeOffset startedAtUtc,
        MonotonicTimestamp startedAt,
        DateTimeOffset endedAtUtc,
        MonotonicTimestamp endedAt)
    {
        return new NoiseEventMetadata(
            EventMetadataAvailability.LegacyNotProvided,
            eventGroupId: null,
            timeline: EventTimelineSnapshot.LegacyNotProvided(startedAtUtc, startedAt, endedAtUtc, endedAt),
            trigger: EventTriggerSnapshot.LegacyNotProvided,
            integrity: EventIntegrityState.None,
            evidenceWrite: EvidenceWriteSnapshot.LegacyNotProvided,
            estimation: EstimationProvenanceSnapshot.LegacyNotProvided,
            levelSamples: ImmutableArray<LevelSample>.Empty,
            monitoredHighNoiseOccurrenceId: null);
    }

    public EventMetadataAvailability Availability { get; }

    public EventGroupId? EventGroupId { get; }

    public EventTimelineSnapshot Timeline { get; }

    public EventTriggerSnapshot Trigger { get; }

    public EventIntegrityState Integrity { get; }

    public EvidenceWriteSnapshot EvidenceWrite { get; }

    public EstimationProvenanceSnapshot Estimation { get; }

    public ImmutableArray<LevelSample> LevelSamples { get; }

    /// <summary>Optional correlation linking this completed event to a monitored high-noise occurrence.</summary>
    public Guid? MonitoredHighNoiseOccurrenceId { get; }

    /// <summary>
    /// Constrained to reference types so that each element can be null-checked; the parameter name
    /// is passed through so the exception points at the caller's argument.
    /// </summary>
    private static ImmutableArray<T> Normalize<T>(ImmutableArray<T> values, string parameterName)
        where T : class
    {
        var normalized = values.IsDefault ? ImmutableArray<T>.Empty : values;
        foreach (var value in normalized)
        {
            ArgumentNullException.ThrowIfNull(value, parameterName);
        }

        return normalized;
    }

    private static void ValidateSampleInterval(ImmutableArray<LevelSample> samples, EventTimelineSnapshot timeline)
    {
        MonotonicTimestamp? previous = null;
        foreach (var sample in samples)
        {
            // Bounds are inclusive: a sample exactly at the start or end timestamp is accepted.
            if (sample.ObservedAt < timeline.Started.OccurredAt || sample.ObservedAt > timeline.Ended.OccurredAt)
            {
                throw new ArgumentOutOfRangeException(nameof(samples),
                    "Every curve sample must be inside the event's monotonic start/end interval.");
            }

            // Only a strict decrease fails, so equal timestamps are allowed; samples at 10, 10, 12
            // pass, while 10, 12, 11 throws at 11.
            if (previous is { } prior && sample.ObservedAt < prior)
            {
                throw new ArgumentOutOfRangeException(nameof(samples),
                    "Curve samples must remain ordered on the monotonic clock.");
            }

            previous = sample.ObservedAt;
        }
    }

    private static void ValidateIntegrityConsistency(EventIntegrityState integrity,
        EvidenceWriteSnapshot evidenceWrite, ImmutableArray<LevelSample> samples)
    {
        bool hasWriteFailure = evidenceWrite.HasFailure;
        // The failure state and the EvidenceWriteFailed flag must match both ways: a failure
        // without the flag, or the flag without a failure, throws.
        if (hasWriteFailure != integrity.HasFlag(EventIntegrityState.EvidenceWriteFailed))
        {
            throw new ArgumentException(
                "Evidence write failures and event integrity flags must agree.",
                nameof(integrity));
        }

        // A failure also requires EvidenceIncomplete, so a failed write always shows as both flags
        // together.
        if (hasWriteFailure && !integrity.HasFlag(EventIntegrityState.EvidenceIncomplete))
        {
            throw new ArgumentException(
                "A failed or partially successful evidence write must mark the event evidence as incomplete.",
                nameof(integrity));
        }

        // Builds the minimum flag set that the samples imply: each health problem found in any
        // sample adds its matching flag, and a non-null UnavailableReason adds
        // ContainsInputInterruption.
        EventIntegrityState expected = EventIntegrityState.None;
        foreach (var sample in samples)
        {
            if (sample.Health.HasFlag(LevelSampleHealth.ClippingDetected))
            {
                expected |= EventIntegrityState.ContainsClipping;
            }

            if (sample.Health.HasFlag(LevelSampleHealth.DroppedFrames))
            {
                expected |= EventIntegrityState.ContainsDroppedFrames;
            }

            if (sample.UnavailableReason is not null)
            {
                expected |= EventIntegrityState.ContainsInputInterruption;
            }

            if (sample.Health.HasFlag(LevelSampleHealth.ClockAnomaly))
            {
                expected |= EventIntegrityState.ContainsClockAnomaly;
            }
        }

        // Integrity may carry extra flags but must contain every expected one; samples showing
        // clipping and dropped frames expect both, so integrity of ContainsClipping alone throws.
        if ((integrity & expected) != expected)
        {
            throw new ArgumentException(
                "Event integrity must include all limitations observed in retained curve samples.",
                nameof(integrity));
        }
    }

    private static void ValidateIntegrity(EventIntegrityState integrity)
    {
        const EventIntegrityState AllKnownFlags = EventIntegrityState.ContainsClipping |
            EventIntegrityState.ContainsDroppedFrames |
            EventIntegrityState.ContainsInputInterruption |
            EventIntegrityState.EvidenceWriteFailed |
            EventIntegrityState.EvidenceIncomplete |
            EventIntegrityState.ContainsClockAnomaly;

        // Any bit outside the six known flags throws; None (zero) and any combination of known
        // flags pass.
        if ((integrity & ~AllKnownFlags) != 0)
        {
            throw new ArgumentOutOfRangeException(nameof(integrity), integrity, "Unknown event integrity flags.");
        }
    }
}
