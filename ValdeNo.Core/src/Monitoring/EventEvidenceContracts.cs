namespace ValdeNo.Core.Monitoring;

public enum EventLocalTimeContextStatus
{
    Provided = 0,
    /// <summary>
    /// Marks records written before local time context was stored, so readers do not treat a
    /// missing value as a real one.
    /// </summary>
    LegacyNotProvided = 1,

    // Name the application layer uses for the status above.
    Known = Provided,
    Captured = Provided
}

public enum EventMetadataAvailability
{
    Captured = 0,
    LegacyNotProvided = 1,

    // Names the application layer uses for the values above.
    Available = Captured,
    CapturedLegacy = LegacyNotProvided,
    NotProvided = LegacyNotProvided,
    Unavailable = LegacyNotProvided,
    LegacyMissing = LegacyNotProvided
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
    ContainsClockAnomaly = 1 << 5,

    // Names the application layer uses for the flags above.
    Normal = None,
    Clean = None,
}

public enum EvidenceWriteStatus
{
    NotAttempted = 0,
    Succeeded = 1,
    Failed = 2,
    PartiallySucceeded = 3,
    LegacyNotProvided = 4,
    Truncated = 5,

    // Names the application layer uses. A partial write keeps some segments and carries a
    // failure detail, as Truncated does.
    Pending = NotAttempted,
    Unattempted = NotAttempted,
    NotExpected = NotAttempted,
    Completed = Succeeded,
    Complete = Succeeded,
    Partial = Truncated,
    Incomplete = Truncated,
    NotDetermined = LegacyNotProvided,
    Unavailable = LegacyNotProvided
}
