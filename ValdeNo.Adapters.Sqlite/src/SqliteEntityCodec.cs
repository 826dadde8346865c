/*
 * Converts device snapshots, calibration state, noise rules, level summaries, estimation
 * provenance and event metadata to and from compact JSON strings by way of document types that
 * hold only primitives. Serializing writes enums as integers, instants and durations as tick
 * counts, doubles as round-trip strings and GUIDs in 32-digit form. Deserializing reverses this
 * and raises InvalidDataException when a field is missing, an enum or flag value is unknown, or a
 * number or GUID will not parse. Legacy-marked parts of event metadata are checked to carry no
 * captured values before the legacy factories rebuild them. Event level samples are not stored in
 * this JSON; the caller hands them back in when reading.
 */
using System.Globalization;
using System.Text.Json;
using ValdeNo.Core.Audio;
using ValdeNo.Core.Calibration;
using ValdeNo.Core.Devices;
using ValdeNo.Core.Monitoring;
using ValdeNo.Core.Rules;
using ValdeNo.Core.Time;

namespace ValdeNo.Adapters.Sqlite;

/// <summary>
/// Centralizes the explicit JSON document formats used for stored rich fields.
/// </summary>
internal static class SqliteEntityCodec
{
    /// <summary>
    /// General defaults apply no naming policy and match property names case-sensitively when
    /// reading; output is written without indentation.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new(JsonSerializerDefaults.General)
    {
        WriteIndented = false,
    };

    /// <summary>
    /// Flattens the snapshot and its audio format into one document. Enums become their integer
    /// values, and the optional input gain becomes a G29 invariant string, so 12.50 is written as
    /// "12.5". The observation time becomes UTC ticks, and the fingerprint value is stored
    /// alongside so that reading can check it.
    /// </summary>
    public static string SerializeDevice(AudioDeviceSnapshot device)
    {
        ArgumentNullException.ThrowIfNull(device);
        return Serialize(new DeviceDocument(
            device.EndpointId,
            device.ContainerId,
            device.HardwareId,
            device.DisplayName,
            (int)device.Kind,
            device.Format.SampleRate,
            device.Format.Channels,
            (int)device.Format.SampleFormat,
            device.InputGainPercent?.ToString("G29", CultureInfo.InvariantCulture),
            (int)device.BluetoothMode,
            (int)device.Enhancements,
            (int)device.RawCapture,
            ToUtcTicks(device.ObservedAtUtc),
            FormatNullableDouble(device.SensitivityInDbfs2),
            device.Fingerprint.Value));
    }

    public static AudioDeviceSnapshot DeserializeDevice(string json)
    {
        var document = Deserialize<DeviceDocument>(json);
        // Rebuilds the snapshot from the stored fields. Each enum is checked against its declared
        // members, gain is read with NumberStyles.Number, and the observed instant comes back with
        // a zero offset.
        var snapshot = new AudioDeviceSnapshot(
            document.EndpointId,
            document.ContainerId,
            document.HardwareId,
            document.DisplayName,
            ParseEnum<AudioDeviceKind>(document.Kind, nameof(document.Kind)),
            new AudioFormat(
                document.SampleRate,
                document.Channels,
                ParseEnum<AudioSampleFormat>(document.SampleFormat, nameof(document.SampleFormat))),
            ParseNullableDecimal(document.InputGainPercent, nameof(document.InputGainPercent)),
            ParseEnum<BluetoothAudioMode>(document.BluetoothMode, nameof(document.BluetoothMode)),
            ParseEnum<DeviceProcessingState>(document.Enhancements, nameof(document.Enhancements)),
            ParseEnum<RawCaptureState>(document.RawCapture, nameof(document.RawCapture)),
            FromUtcTicks(document.ObservedAtUtcTicks),
            ParseNullableDouble(document.SensitivityInDbfs2, nameof(document.SensitivityInDbfs2)));
        // The stored fingerprint is parsed and compared with the one the rebuilt snapshot exposes,
        // so a row whose fields do not yield its recorded fingerprint is rejected rather than
        // returned.
        if (DeviceChainFingerprint.Parse(document.Fingerprint) != snapshot.Fingerprint)
        {
            throw new InvalidDataException("The stored device snapshot does not match its recorded device-chain fingerprint.");
        }

        return snapshot;
    }

    /// <summary>
    /// Status and the optional invalidation reason are always written, and the record fields only
    /// when a record exists. With no record every record field is null, which
    /// DeserializeCalibration accepts only for the Uncalibrated status.
    /// </summary>
    public static string SerializeCalibration(CalibrationState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        var record = state.Record;
        return Serialize(new CalibrationDocument(
            (int)state.Status,
            state.InvalidationReason is { } reason ? (int)reason : null,
            record?.DeviceChainFingerprint.Value,
            record is null ? null : FormatDouble(record.OffsetDecibels),
            record is null ? null : ToUtcTicks(record.EstablishedAtUtc),
            record?.Source,
            record?.ProfileVersion,
            record is null ? null : FormatNullableDouble(record.ReferenceLevelDecibels),
            record?.Note));
    }

    public static CalibrationState DeserializeCalibration(string json)
    {
        var document = Deserialize<CalibrationDocument>(json);
        var status = ParseEnum<CalibrationStatus>(document.Status, nameof(document.Status));
        // Uncalibrated returns before any record field is read, so record fields present in the
        // document are ignored and only the reason is restored.
        if (status is CalibrationStatus.Uncalibrated)
        {
            return CalibrationState.Uncalibrated(ParseNullableEnum<CalibrationInvalidationReason>(
                document.InvalidationReason,
                nameof(document.InvalidationReason)));
        }

        // Every status other than Uncalibrated needs a fingerprint, an offset, an establishment
        // time and a source. A missing or blank one throws before the status-specific branch runs.
        var fingerprint = DeviceChainFingerprint.Parse(Required(document.DeviceChainFingerprint, nameof(document.DeviceChainFingerprint)));
        var offset = ParseDouble(Required(document.OffsetDecibels, nameof(document.OffsetDecibels)), nameof(document.OffsetDecibels));
        var established = FromUtcTicks(Required(document.EstablishedAtUtcTicks, nameof(document.EstablishedAtUtcTicks)));
        var source = Required(document.Source, nameof(document.Source));
        // Automatic keeps the optional profile version. Reference also requires the reference
        // level and keeps the optional note. Any other declared status that reaches this point has
        // no mapping and is rejected.
        var record = status switch
        {
            CalibrationStatus.Automatic => CalibrationRecord.Automatic(
                fingerprint,
                offset,
                established,
                source,
                document.ProfileVersion),
            CalibrationStatus.Reference => CalibrationRecord.Reference(
                fingerprint,
                offset,
                ParseDouble(Required(document.ReferenceLevelDecibels, nameof(document.ReferenceLevelDecibels)), nameof(document.ReferenceLevelDecibels)),
                established,
                source,
                document.Note),
            _ => throw new InvalidDataException("Unsupported calibration status."),
        };
        return CalibrationState.From(record);
    }

    /// <summary>
    /// Stores each threshold as a round-trip string and each duration as its tick count; for
    /// example, a 2-second duration is written as 20000000.
    /// </summary>
    public static string SerializeRules(NoiseRuleSnapshot rules)
    {
        ArgumentNullException.ThrowIfNull(rules);
        return Serialize(new RulesDocument(
            rules.Version,
            FormatDouble(rules.TriggerThresholdDecibelsA),
            rules.SustainedTriggerDuration.Ticks,
            FormatDouble(rules.ReleaseHysteresisDecibels),
            rules.ReleaseDuration.Ticks,
            rules.PreRoll.Ticks,
            rules.PostRoll.Ticks,
            rules.MergeWindow.Ticks,
            rules.MaximumEvidenceDuration.Ticks,
            FormatDouble(rules.StrongImpulseOffsetDecibels),
            rules.RepeatingImpulseCount,
            rules.RepeatingImpulseWindow.Ticks,
            FormatDouble(rules.UnknownClassificationThreshold)));
    }

    /// <summary>
    /// Reverses SerializeRules field by field. Tick counts come back as exact TimeSpans, and a
    /// blank double string throws through ParseDouble.
    /// </summary>
    public static NoiseRuleSnapshot DeserializeRules(string json)
    {
        var document = Deserialize<RulesDocument>(json);
        return new NoiseRuleSnapshot(
            document.Version,
            ParseDouble(document.TriggerThresholdDecibelsA, nameof(document.TriggerThresholdDecibelsA)),
            TimeSpan.FromTicks(document.SustainedTriggerDurationTicks),
            ParseDouble(document.ReleaseHysteresisDecibels, nameof(document.ReleaseHysteresisDecibels)),
            TimeSpan.FromTicks(document.ReleaseDurationTicks),
            TimeSpan.FromTicks(document.PreRollTicks),
            TimeSpan.FromTicks(document.PostRollTicks),
            TimeSpan.FromTicks(document.MergeWindowTicks),
            TimeSpan.FromTicks(document.MaximumEvidenceDurationTicks),
            ParseDouble(document.StrongImpulseOffsetDecibels, nameof(document.StrongImpulseOffsetDecibels)),
            document.RepeatingImpulseCount,
            TimeSpan.FromTicks(document.RepeatingImpulseWindowTicks),
            ParseDouble(document.UnknownClassificationThreshold, nameof(document.UnknownClassificationThreshold)));
    }

    /// <summary>
    /// The four required levels are always written. The four optional bounds are written as null
    /// when absent, so a missing bound is not confused with 0 dB.
    /// </summary>
    public static string SerializeLevels(EventLevelSummary levels)
    {
        ArgumentNullException.ThrowIfNull(levels);
        return Serialize(new LevelsDocument(
            FormatDouble(levels.AverageDecibelsA),
            FormatDouble(levels.PeakDecibelsA),
            FormatDouble(levels.AverageRawDbfs),
            FormatDouble(levels.PeakRawDbfs),
            (int)levels.CalibrationStatus,
            FormatNullableDouble(levels.AverageLowerBoundDecibelsA),
            FormatNullableDouble(levels.AverageUpperBoundDecibelsA),
            FormatNullableDouble(levels.PeakLowerBoundDecibelsA),
            FormatNullableDouble(levels.PeakUpperBoundDecibelsA)));
    }

    /// <summary>
    /// Required levels must parse. A null bound string stays null, but an empty or blank one
    /// throws.
    /// </summary>
    public static EventLevelSummary DeserializeLevels(string json)
    {
        var document = Deserialize<LevelsDocument>(json);
        return new EventLevelSummary(
            ParseDouble(document.AverageDecibelsA, nameof(document.AverageDecibelsA)),
            ParseDouble(document.PeakDecibelsA, nameof(document.PeakDecibelsA)),
            ParseDouble(document.AverageRawDbfs, nameof(document.AverageRawDbfs)),
            ParseDouble(document.PeakRawDbfs, nameof(document.PeakRawDbfs)),
            ParseEnum<CalibrationStatus>(document.CalibrationStatus, nameof(document.CalibrationStatus)),
            ParseNullableDouble(document.AverageLowerBoundDecibelsA, nameof(document.AverageLowerBoundDecibelsA)),
            ParseNullableDouble(document.AverageUpperBoundDecibelsA, nameof(document.AverageUpperBoundDecibelsA)),
            ParseNullableDouble(document.PeakLowerBoundDecibelsA, nameof(document.PeakLowerBoundDecibelsA)),
            ParseNullableDouble(document.PeakUpperBoundDecibelsA, nameof(document.PeakUpperBoundDecibelsA)));
    }

    /// <summary>
    /// Builds the nested documents from each part of the metadata. Group and occurrence ids are
    /// written in the hyphen-free N form, which is the only form ParseGuid accepts. Level samples
    /// are not written at all.
    /// </summary>
    public static string SerializeEventMetadata(NoiseEventMetadata metadata)
    {
        ArgumentNullException.ThrowIfNull(metadata);
        EventMetadataAvailability availability = metadata.Availability;
        string? eventGroupId = metadata.EventGroupId is { } group ? group.Value.ToString("N") : null;
        EventTimelineDocument timeline = SerializeTimeline(metadata.Timeline);
        // The trigger document keeps the legacy flag next to the reasons and threshold, so
        // DeserializeTrigger can check that a legacy trigger carries neither.
        EventTriggerDocument trigger = new((int)metadata.Trigger.Reasons, FormatNullableDouble(metadata.Trigger.UserThresholdDecibelsA), metadata.Trigger.IsLegacyNotProvided);
        EventIntegrityState integrity = metadata.Integrity;
        EvidenceWriteDocument evidenceWrite = new((int)metadata.EvidenceWrite.Status, metadata.EvidenceWrite.FailureDetail);
        EstimationProvenanceDocument estimation = SerializeEstimationDocument(metadata.Estimation);
        string? occurrenceId = metadata.MonitoredHighNoiseOccurrenceId is { } id ? id.ToString("N") : null;
        return Serialize(new EventMetadataDocument((int)availability, eventGroupId, timeline, trigger, (int)integrity, evidenceWrite, estimation, occurrenceId));
    }

    /// <summary>
    /// Shares SerializeEstimationDocument with event metadata, so a standalone estimation string
    /// has the same shape as the nested one.
    /// </summary>
    public static string SerializeEstimation(EstimationProvenanceSnapshot estimation)
    {
        ArgumentNullException.ThrowIfNull(estimation);
        return Serialize(SerializeEstimationDocument(estimation));
    }

    /// <summary>
    /// Runs the same legacy consistency check as the nested estimation read.
    /// </summary>
    public static EstimationProvenanceSnapshot DeserializeEstimation(string json)
    {
        return DeserializeEstimation(Deserialize<EstimationProvenanceDocument>(json));
    }

    /// <summary>
    /// Level samples come from the caller, not from the JSON. Every subdocument is parsed and
    /// validated before availability is examined, so a malformed part throws even for legacy
    /// metadata.
    /// </summary>
    public static NoiseEventMetadata DeserializeEventMetadata(string json, System.Collections.Immutable.ImmutableArray<LevelSample> levelSamples)
    {
        var document = Deserialize<EventMetadataDocument>(json);
        var availability = ParseEnum<EventMetadataAvailability>(document.Availability, nameof(document.Availability));
        var timeline = DeserializeTimeline(Required(document.Timeline, nameof(document.Timeline)));
        var trigger = DeserializeTrigger(Required(document.Trigger, nameof(document.Trigger)));
        var integrity = ParseIntegrity(document.Integrity, nameof(document.Integrity));
        var evidenceWrite = DeserializeEvidenceWrite(Required(document.EvidenceWrite, nameof(document.EvidenceWrite)));
        var estimation = DeserializeEstimation(Required(document.Estimation, nameof(document.Estimation)));
        Guid? occurrenceId = document.MonitoredHighNoiseOccurrenceId is null
            ? null
            : ParseGuid(document.MonitoredHighNoiseOccurrenceId, nameof(document.MonitoredHighNoiseOccurrenceId));
        // Legacy metadata must match what the legacy factory would produce: no group id; legacy
        // timeline, trigger, evidence write and estimation; no integrity flags; no samples; and no
        // occurrence id. Any captured value means the row mixes both formats, and it is rejected.
        if (availability is EventMetadataAvailability.LegacyNotProvided)
        {
            if (document.EventGroupId is not null
                || !timeline.IsLegacyNotProvided
                || !trigger.IsLegacyNotProvided
                || integrity != EventIntegrityState.None
                || evidenceWrite.Status != EvidenceWriteStatus.LegacyNotProvided
                || !estimation.IsLegacyNotProvided
                || !levelSamples.IsEmpty
                || occurrenceId is not null)
            {
                throw new InvalidDataException("Stored legacy metadata contains fabricated modern values.");
            }

            // Only the start and end instants are taken from a legacy timeline; the factory
            // supplies every other part.
            return NoiseEventMetadata.LegacyNotProvided(
                timeline.Started.OccurredAtUtc,
                timeline.Started.OccurredAt,
                timeline.Ended.OccurredAtUtc,
                timeline.Ended.OccurredAt);
        }

        // Modern metadata requires a group id, while the occurrence id stays optional.
        return new NoiseEventMetadata(
            new EventGroupId(ParseGuid(Required(document.EventGroupId, nameof(document.EventGroupId)), nameof(document.EventGroupId))),
            timeline,
            trigger,
            integrity,
            evidenceWrite,
            estimation,
            levelSamples,
            occurrenceId);
    }

    /// <summary>
    /// Reads only the timeline part of a stored event metadata document, without checking
    /// availability or any other part.
    /// </summary>
    public static EventTimelineSnapshot DeserializeEventTimeline(string json)
    {
        var metadata = Deserialize<EventMetadataDocument>(json);
        return DeserializeTimeline(Required(metadata.Timeline, nameof(metadata.Timeline)));
    }

    /// <summary>
    /// The threshold-crossing and confirmation points are optional and written as null when absent;
    /// start and end are always written.
    /// </summary>
    private static EventTimelineDocument SerializeTimeline(EventTimelineSnapshot timeline)
    {
        return new EventTimelineDocument(
            timeline.FirstThresholdCrossed is { } first ? SerializeTimePoint(first) : null,
            timeline.Confirmed is { } confirmed ? SerializeTimePoint(confirmed) : null,
            SerializeTimePoint(timeline.Started),
            SerializeTimePoint(timeline.Ended),
            timeline.IsLegacyNotProvided);
    }

    /// <summary>
    /// Wall-clock time is stored as UTC ticks, which drops the original offset. The local time zone
    /// id and offset ticks are kept as separate fields.
    /// </summary>
    private static EventTimePointDocument SerializeTimePoint(EventTimePoint point)
    {
        return new EventTimePointDocument(
            ToUtcTicks(point.OccurredAtUtc),
            ToMonotonicTicks(point.OccurredAt),
            (int)point.LocalTimeContextStatus,
            point.LocalTimeZoneId,
            point.LocalUtcOffset?.Ticks);
    }

    /// <summary>
    /// Start and end are required in both modes. A legacy timeline must have no threshold or
    /// confirmation point and a legacy local-time status at both ends. A modern timeline requires
    /// both optional points.
    /// </summary>
    private static EventTimelineSnapshot DeserializeTimeline(EventTimelineDocument document)
    {
        EventTimePoint started = DeserializeTimePoint(Required(document.Started, nameof(document.Started)));
        EventTimePoint ended = DeserializeTimePoint(Required(document.Ended, nameof(document.Ended)));
        if (document.IsLegacyNotProvided)
        {
            if (document.FirstThresholdCrossed is not null || document.Confirmed is not null || started.LocalTimeContextStatus != EventLocalTimeContextStatus.LegacyNotProvided || ended.LocalTimeContextStatus != EventLocalTimeContextStatus.LegacyNotProvided)
            {
                throw new InvalidDataException("Stored legacy event timeline contains captured values.");
            }

            return EventTimelineSnapshot.LegacyNotProvided(started.OccurredAtUtc, started.OccurredAt, ended.OccurredAtUtc, ended.OccurredAt);
        }

        return new EventTimelineSnapshot(
            DeserializeTimePoint(Required(document.FirstThresholdCrossed, nameof(document.FirstThresholdCrossed))),
            DeserializeTimePoint(Required(document.Confirmed, nameof(document.Confirmed))),
            started,
            ended);
    }

    /// <summary>
    /// Legacy points must carry neither a zone id nor an offset, and every other status requires
    /// both. A zero offset is valid, because only null counts as missing.
    /// </summary>
    private static EventTimePoint DeserializeTimePoint(EventTimePointDocument document)
    {
        var occurred = FromUtcTicks(document.OccurredAtUtcTicks);
        var monotonic = FromMonotonicTicks(document.OccurredAtMonotonicTicks);
        var status = ParseEnum<EventLocalTimeContextStatus>(document.LocalTimeContextStatus, nameof(document.LocalTimeContextStatus));
        if (status is EventLocalTimeContextStatus.LegacyNotProvided)
        {
            if (document.LocalTimeZoneId is not null || document.LocalUtcOffsetTicks is not null)
            {
                throw new InvalidDataException("Stored legacy event time point contains local time context.");
            }

            return EventTimePoint.LegacyNotProvided(occurred, monotonic);
        }

        return new EventTimePoint(
            occurred,
            monotonic,
            Required(document.LocalTimeZoneId, nameof(document.LocalTimeZoneId)),
            TimeSpan.FromTicks(Required(document.LocalUtcOffsetTicks, nameof(document.LocalUtcOffsetTicks))));
    }

    /// <summary>
    /// A legacy trigger must have no reason flags and no threshold, while a modern trigger requires
    /// the threshold.
    /// </summary>
    private static EventTriggerSnapshot DeserializeTrigger(EventTriggerDocument document)
    {
        LoudnessTriggerReason reasons = ParseTriggerReasons(document.Reasons, nameof(document.Reasons));
        if (document.IsLegacyNotProvided)
        {
            if (reasons != LoudnessTriggerReason.None || document.UserThresholdDecibelsA is not null)
            {
                throw new InvalidDataException("Stored legacy trigger metadata contains captured values.");
            }

            return EventTriggerSnapshot.LegacyNotProvided;
        }

        return new EventTriggerSnapshot(reasons, ParseDouble(Required(document.UserThresholdDecibelsA, nameof(document.UserThresholdDecibelsA)), nameof(document.UserThresholdDecibelsA)));
    }

    /// <summary>
    /// Only the status is validated; the failure detail is kept as stored, null included.
    /// </summary>
    private static EvidenceWriteSnapshot DeserializeEvidenceWrite(EvidenceWriteDocument document)
    {
        return new EvidenceWriteSnapshot(
            ParseEnum<EvidenceWriteStatus>(document.Status, nameof(document.Status)),
            document.FailureDetail);
    }

    /// <summary>
    /// Legacy estimation is written with its flag and whatever ids the snapshot holds, but reading
    /// accepts only nulls alongside the flag.
    /// </summary>
    private static EstimationProvenanceDocument SerializeEstimationDocument(EstimationProvenanceSnapshot estimation)
    {
        return new EstimationProvenanceDocument(
            estimation.EstimationProfileId,
            estimation.EstimationProfileVersion,
            estimation.MeasurementAlgorithmVersion,
            estimation.IsLegacyNotProvided);
    }

    /// <summary>
    /// Legacy estimation must have all three fields null, while a modern one needs all three to be
    /// non-blank.
    /// </summary>
    private static EstimationProvenanceSnapshot DeserializeEstimation(EstimationProvenanceDocument document)
    {
        if (document.IsLegacyNotProvided)
        {
            if (document.EstimationProfileId is not null || document.EstimationProfileVersion is not null || document.MeasurementAlgorithmVersion is not null)
            {
                throw new InvalidDataException("Stored legacy estimation metadata contains captured values.");
            }

            return EstimationProvenanceSnapshot.LegacyNotProvided;
        }

        return new EstimationProvenanceSnapshot(
            Required(document.EstimationProfileId, nameof(document.EstimationProfileId)),
            Required(document.EstimationProfileVersion, nameof(document.EstimationProfileVersion)),
            Required(document.MeasurementAlgorithmVersion, nameof(document.MeasurementAlgorithmVersion)));
    }

    /// <summary>
    /// Unlike ParseEnum, which accepts only values equal to a declared member, this accepts any
    /// combination of bits inside the 0xF mask. For example, 5 passes, while 16 or -1 sets a bit
    /// outside the mask and throws.
    /// </summary>
    private static LoudnessTriggerReason ParseTriggerReasons(int value, string fieldName)
    {
        var reasons = (LoudnessTriggerReason)value;
        if (((int)reasons & ~0xF) != 0)
        {
            throw new InvalidDataException($"Stored field '{fieldName}' has unsupported trigger flags.");
        }

        return reasons;
    }

    /// <summary>
    /// Applies the same bitmask check as trigger reasons but with the 0x3F mask: 33 passes and 64
    /// throws.
    /// </summary>
    private static EventIntegrityState ParseIntegrity(int value, string fieldName)
    {
        var state = (EventIntegrityState)value;
        if (((int)state & ~0x3F) != 0)
        {
            throw new InvalidDataException($"Stored field '{fieldName}' has unsupported integrity flags.");
        }

        return state;
    }

    /// <summary>
    /// Converts to UTC before taking ticks, so 10:00 at +02:00 and 08:00 at +00:00 give the same
    /// value.
    /// </summary>
    public static long ToUtcTicks(DateTimeOffset value) => value.UtcDateTime.Ticks;

    /// <summary>
    /// Always returns an offset of zero, because the original offset cannot be recovered from the
    /// ticks.
    /// </summary>
    public static DateTimeOffset FromUtcTicks(long value) => new(new DateTime(value, DateTimeKind.Utc));

    /// <summary>
    /// Monotonic timestamps are stored as their elapsed ticks and rebuilt from the same TimeSpan by
    /// FromMonotonicTicks.
    /// </summary>
    public static long ToMonotonicTicks(MonotonicTimestamp value) => value.Elapsed.Ticks;

    public static MonotonicTimestamp FromMonotonicTicks(long value) => new(TimeSpan.FromTicks(value));

    /// <summary>
    /// The R format with the invariant culture writes a string that parses back to the same double
    /// and always uses a period as the decimal separator.
    /// </summary>
    public static string FormatDouble(double value) =>
        value.ToString("R", CultureInfo.InvariantCulture);

    /// <summary>
    /// Null stays null, so an optional value remains absent instead of being written as an empty
    /// string.
    /// </summary>
    public static string? FormatNullableDouble(double? value) =>
        value.HasValue ? FormatDouble(value.Value) : null;

    /// <summary>
    /// Blank input throws InvalidDataException through Required. Other text that cannot be parsed
    /// throws the FormatException from double.Parse.
    /// </summary>
    public static double ParseDouble(string value, string fieldName) =>
        double.Parse(Required(value, fieldName), NumberStyles.Float, CultureInfo.InvariantCulture);

    /// <summary>
    /// Only a null string means absent; an empty or blank string reaches ParseDouble and throws.
    /// </summary>
    public static double? ParseNullableDouble(string? value, string fieldName) =>
        value is null ? null : ParseDouble(value, fieldName);

    /// <summary>
    /// Accepts only the 32-hex-digit N form that the serializers write, so a hyphenated GUID is
    /// rejected. A format failure is rethrown as InvalidDataException carrying the field name.
    /// </summary>
    private static Guid ParseGuid(string value, string fieldName)
    {
        try
        {
            return Guid.ParseExact(Required(value, fieldName), "N");
        }
        catch (FormatException exception)
        {
            throw new InvalidDataException($"Stored field '{fieldName}' is not a compact GUID.", exception);
        }
    }

    private static string Serialize<T>(T value) => JsonSerializer.Serialize(value, SerializerOptions);

    /// <summary>
    /// A JSON literal null deserializes to null and is turned into InvalidDataException, so callers
    /// never receive a null document.
    /// </summary>
    private static T Deserialize<T>(string json) =>
        JsonSerializer.Deserialize<T>(json, SerializerOptions)
        ?? throw new InvalidDataException("Stored JSON document was null.");

    /// <summary>
    /// Whitespace-only strings count as missing, as well as null.
    /// </summary>
    private static string Required(string? value, string fieldName) =>
        string.IsNullOrWhiteSpace(value)
            ? throw new InvalidDataException($"Stored field '{fieldName}' is missing.")
            : value;

    /// <summary>
    /// Overload for reference types, used for the nested documents.
    /// </summary>
    private static T Required<T>(T? value, string fieldName)
        where T : class =>
        value ?? throw new InvalidDataException($"Stored field '{fieldName}' is missing.");

    /// <summary>
    /// For tick fields only null counts as missing, so a value of 0 ticks is accepted.
    /// </summary>
    private static long Required(long? value, string fieldName) =>
        value ?? throw new InvalidDataException($"Stored field '{fieldName}' is missing.");

    /// <summary>
    /// Null means no gain. Any non-null string must be non-blank and parse with
    /// NumberStyles.Number, which allows thousands separators but not exponents.
    /// </summary>
    private static decimal? ParseNullableDecimal(string? value, string fieldName) =>
        value is null ? null : decimal.Parse(Required(value, fieldName), NumberStyles.Number, CultureInfo.InvariantCulture);

    /// <summary>
    /// Enum.ToObject accepts any integer, so the IsDefined check is what rejects values with no
    /// declared member, including combined flag values that match no single member.
    /// </summary>
    private static TEnum ParseEnum<TEnum>(int value, string fieldName)
        where TEnum : struct, Enum
    {
        var parsed = (TEnum)Enum.ToObject(typeof(TEnum), value);
        return Enum.IsDefined(parsed)
            ? parsed
            : throw new InvalidDataException($"Stored field '{fieldName}' has an unsupported enum value.");
    }

    /// <summary>
    /// Null passes through as null, so an unset optional enum is never mapped to the member whose
    /// value is 0.
    /// </summary>
    private static TEnum? ParseNullableEnum<TEnum>(int? value, string fieldName)
        where TEnum : struct, Enum =>
        value is null ? null : ParseEnum<TEnum>(value.Value, fieldName);
}
