/*
 * Declares flat record shapes for detection rules, measured levels and event metadata, built only
 * from strings, tick counts, integer codes and nested records.
 */
using System.Collections.Immutable;
using System.Text.Json;
using ValdeNo.Application;
using ValdeNo.Core;

namespace ValdeNo.Adapters.Sqlite;

/// <summary>
/// Each decibel value and the classification threshold is held as a string, and each duration is a
/// long tick count.
/// </summary>
internal sealed record RulesDocument(
    string Version,
    string TriggerThresholdDecibelsA,
    long SustainedTriggerDurationTicks,
    string ReleaseHysteresisDecibels,
    long ReleaseDurationTicks,
    long PreRollTicks,
    long PostRollTicks,
    long MergeWindowTicks,
    long MaximumEvidenceDurationTicks,
    string StrongImpulseOffsetDecibels,
    int RepeatingImpulseCount,
    long RepeatingImpulseWindowTicks,
    string UnknownClassificationThreshold);

/// <summary>
/// Calibration status is an integer code, and each A-weighted average and peak has its own lower
/// and upper bound.
/// </summary>
internal sealed record LevelsDocument(
    string AverageDecibelsA,
    string PeakDecibelsA,
    string AverageRawDbfs,
    string PeakRawDbfs,
    int CalibrationStatus,
    string AverageLowerBoundDecibelsA,
    string AverageUpperBoundDecibelsA,
    string PeakLowerBoundDecibelsA,
    string PeakUpperBoundDecibelsA);

/// <summary>
/// The occurrence id defaults to null when omitted by a constructor call.
/// </summary>
internal sealed record EventMetadataDocument(
    int Availability,
    string EventGroupId,
    EventTimelineDocument Timeline,
    EventTriggerDocument Trigger,
    int Integrity,
    EvidenceWriteDocument EvidenceWrite,
    EstimationProvenanceDocument Estimation,
    string? MonitoredHighNoiseOccurrenceId = null);
