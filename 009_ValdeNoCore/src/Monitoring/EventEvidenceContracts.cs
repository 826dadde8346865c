namespace ValdeNo.Core.Monitoring;

public enum EventLocalTimeContextStatus
{
    Provided = 0,
    /// <summary>
    /// Marks records written before local time context was stored, so readers do not treat a
    /// missing value as a real one.
    /// </summary>
    LegacyNotProvided = 1
}

public enum EventMetadataAvailability
{
    Captured = 0,
    LegacyNotProvided = 1
}

/// <summary>
/// Each member is a distinct bit, so one event can carry several integrity problems at once; new
/// members need an unused power of two.
/// </summary>
[Flags]
public enum EventIntegrityState
{
    None = 0,
    EvidenceWriteFailed = 1 << 0,
    EvidenceIncomplete = 1 << 1,
    ContainsClipping = 1 << 2,
    ContainsDroppedFrames = 1 << 3,
    ContainsInputInterruption = 1 << 4,
    ContainsClockAnomaly = 1 << 5
}

public enum EvidenceWriteStatus
{
    NotAttempted = 0,
    Succeeded = 1,
    Failed = 2,
    PartiallySucceeded = 3,
    LegacyNotProvided = 4,
    Truncated = 5
}
