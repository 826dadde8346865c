/*
 * Defines the category and filter vocabularies for calendar and review views. Most of the enums
 * pair their primary names with aliases that share the same values.
 */
namespace ValdeNo.Application.Statistics;

public enum EventCalendarTimeBasis
{
    SavedCaptureLocalOffset,
    LegacyUtc,
    PersistedLocalOffset = SavedCaptureLocalOffset,
    LegacyUtcCompatibility = LegacyUtc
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
    Unanalyzed,
    /// <summary>
    /// Aliases fold into the primary categories; for example, Knock equals Impact, so a filter sees
    /// one category either way.
    /// </summary>
    Knock = Impact,
    Vocalization = Speech,
    MusicOrMedia = Music,
    AnimalOrPet = Animal,
    ConstructionOrTool = Construction,
    OtherAcoustic = Other,
    NotAnalyzed = Unanalyzed
}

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
    AllSelected,
    /// <summary>
    /// AnySelected is 0, so an unset match mode behaves as Any.
    /// </summary>
    Any = AnySelected,
    RequireAll = AllSelected
}

public enum EventIntegrityFilter
{
    Any,
    NoKnownLimitations,
    HasKnownLimitations,
    MetadataNotProvided,
    CompleteOnly = NoKnownLimitations,
    RestrictedOnly = HasKnownLimitations,
    LegacyUnrestrictedUnknown = MetadataNotProvided
}

public enum UserEventReviewFilter
{
    Any,
    Unreviewed,
    HomeActivity,
    PossibleExternal,
    Unknown,
    FalsePositive,
    /// <summary>
    /// Any is 0, so a default review filter is Any rather than Unreviewed.
    /// </summary>
    NotReviewed = Unreviewed,
    ConfirmedFromUnit = HomeActivity,
    ConfirmedExternal = PossibleExternal,
    Unsure = Unknown
}
