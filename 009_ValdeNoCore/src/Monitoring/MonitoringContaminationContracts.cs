namespace ValdeNo.Core.Monitoring;

/// <summary>
/// Numeric values are persisted, so existing members must keep their numbers.
/// </summary>
public enum MonitoringContaminationPolicy
{
    ContinueAndMark = 0,
    PauseNewEvents = 1,
    PauseMonitoring = 2
}

public enum MonitoringContaminationBoundaryConfidence
{
    /// <summary>
    /// Ordered from weakest to strongest evidence that output actually reached the room.
    /// </summary>
    RequestedOutput = 0,
    DeviceAccepted = 1,
    AcousticallyVerified = 2
}

public enum MonitoringContaminationAssessment
{
    Clean = 0,
    SystemOutputContaminated = 1,
    ExternalOverlapPossible = 2,
    Unknown = 3
}
