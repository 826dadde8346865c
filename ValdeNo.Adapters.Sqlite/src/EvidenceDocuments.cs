/*
 * Sealed records made only of numbers, strings and flags that describe an event's time points,
 * timeline, trigger, evidence write status and estimation provenance; the timeline nests four time
 * points.
 */
namespace ValdeNo.Adapters.Sqlite;

/// <summary>
/// Each point holds both UTC ticks and monotonic ticks; the local UTC offset may be null.
/// </summary>
internal sealed record EventTimePointDocument(
    long OccurredAtUtcTicks,
    long OccurredAtMonotonicTicks,
    int LocalTimeContextStatus,
    string LocalTimeZoneId,
    long? LocalUtcOffsetTicks);

/// <summary>
/// Each of the four stages is a full time point record.
/// </summary>
internal sealed record EventTimelineDocument(
    EventTimePointDocument FirstThresholdCrossed,
    EventTimePointDocument Confirmed,
    EventTimePointDocument Started,
    EventTimePointDocument Ended,
    bool IsLegacyNotProvided);

internal sealed record EventTriggerDocument(
    int Reasons,
    string UserThresholdDecibelsA,
    bool IsLegacyNotProvided);

internal sealed record EvidenceWriteDocument(
    int Status,
    string FailureDetail);

internal sealed record EstimationProvenanceDocument(
    string EstimationProfileId,
    string EstimationProfileVersion,
    string MeasurementAlgorithmVersion,
    bool IsLegacyNotProvided);
