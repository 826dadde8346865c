namespace ValdeNo.Application.Statistics;

/// <summary>
/// Legacy events have no saved local offset, so calendar days for them are based on UTC.
/// </summary>
public enum EventCalendarTimeBasis
{
    SavedCaptureLocalOffset,
    LegacyUtc
}

public enum NoiseEventCategory
{
    Impact,
    Speech,
    Music,
    Animal,
    Construction,
    Other,
    Unknown,
    Unanalyzed
}

/// <summary>
/// Durable sources come from stored classification, while CaptureSnapshot is whatever was known at
/// capture time.
/// </summary>
public enum NoiseEventCategorySource
{
    DurableAvailable,
    DurableUnknown,
    DurableUnavailable,
    CaptureSnapshot,
    NotAnalyzed
}

public enum TriggerReasonMatchMode
{
    AnySelected,
    AllSelected
}

public enum EventIntegrityFilter
{
    Any,
    NoKnownLimitations,
    HasKnownLimitations,
    MetadataNotProvided
}

public enum UserEventReviewFilter
{
    Any,
    Unreviewed,
    HomeActivity,
    PossibleExternal,
    Unknown,
    FalsePositive
}

/// <summary>
/// CurveCoverageIncomplete withholds a duration that would otherwise be understated.
/// </summary>
public enum NoiseEventThresholdDurationAvailability
{
    Available,
    NoMatchingEvents,
    ThresholdNotProvided,
    CurveCoverageIncomplete
}
