namespace ValdeNo.Core.Monitoring;

/// <summary>
/// Numeric values are persisted, so existing members must keep their numbers.
/// </summary>
public enum MonitoringContaminationPolicy
{
    ContinueAndMark = 0,
    PauseNewEvents = 1,
    PauseMonitoring = 2,

    // Names the response isolation controller uses for the policies above.
    Exclude = PauseNewEvents,
    ResumeInNewEpoch = PauseMonitoring
}

public enum MonitoringContaminationBoundaryConfidence
{
    /// <summary>
    /// Ordered from weakest to strongest evidence that output actually reached the room.
    /// </summary>
    RequestedOutput = 0,
    DeviceAccepted = 1,
    AcousticallyVerified = 2,

    // Name the response isolation controller uses for a span opened at device acceptance.
    HeadIncluded = DeviceAccepted
}

public enum MonitoringContaminationAssessment
{
    Clean = 0,
    SystemOutputContaminated = 1,
    ExternalOverlapPossible = 2,
    Unknown = 3,

    // Names the response isolation layer uses for the assessments above.
    Excluded = SystemOutputContaminated,
    InferredContaminated = SystemOutputContaminated,
    ReviewRequired = ExternalOverlapPossible,
    ManualContaminated = ExternalOverlapPossible,
    NotProcessed = Unknown,

    // Names the statistics projection uses for an assessment it cannot settle.
    ContaminatedOrUnknown = Unknown,
    AmbiguousOrConflicting = Unknown,
    NoPlaybackContamination = Clean,
    ContaminatedByPlayback = SystemOutputContaminated,
    LikelyContaminated = ExternalOverlapPossible
}
