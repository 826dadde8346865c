namespace ValdeNo.Core.SoundResponse;

public enum SoundResponseExecutionMode
{
    FastOnly = 0,
    SemanticOnly = 1,
    FastStartSemanticHold = 2,
    FastCandidateSemanticConfirm = 3,

    // Names the application layer uses for the modes above; ClassificationOnly and Parallel are
    // the legacy (v1) spellings recognised by the guided-threshold migration.
    SingleOnly = FastOnly,
    FastStartThenSemanticConfirm = FastStartSemanticHold,
    FastThenSemantic = FastStartSemanticHold,
    FastCandidateThenSemanticConfirm = FastCandidateSemanticConfirm,
    ImmediateSemanticOnly = FastCandidateSemanticConfirm,
    ClassificationOnly = SemanticOnly,
    Parallel = FastOnly,
    Immediate = FastOnly,
    ConfirmAndExecute = FastCandidateSemanticConfirm,
    PredictAndStabilize = FastStartSemanticHold
}

public enum SoundResponseTriggerCombination
{
    Any = 0,
    All = 1,
    FastAndSemantic = All
}

public enum SoundResponseFastEventKind
{
    SingleImpact = 0,
    RepeatedImpact = 1,
    SustainedThreshold = 2,
    LoudnessEventStarted = 3,
    LoudnessEventEnded = 4,
    UserDefined = 5,
    /// <summary>Legacy (v1) fast kind, recognised only by the guided-threshold migration.</summary>
    RecognizedVocalization = 6,

    // Names the application layer uses for the kinds above.
    StrongImpact = SingleImpact,
    RepeatedImpacts = RepeatedImpact,
    SustainedLevel = SustainedThreshold,
    IsolatedImpact = SingleImpact,
    SingleImpactOne = SingleImpact,
    ContinuousSound = SustainedThreshold,
}

/// <summary>
/// Numbering starts at 1 and UnknownHighNoise sits at 99 so new categories can fit below it without
/// renumbering.
/// </summary>
public enum SoundResponseProductCategory
{
    /// <summary>
    /// Values are stored in rules, so a category's number must never be reused.
    /// </summary>
    VoiceActivity = 1,
    Pet = 2,
    MusicOrTelevision = 3,
    AlarmOrHorn = 4,
    ToolsOrConstruction = 5,
    TrafficOrMachinery = 6,
    HouseholdAppliance = 7,
    ImpactOrContact = 8,
    FootstepsOrMovement = 9,
    LowFrequencyContinuous = 10,
    UnknownHighNoise = 99,
    Human = VoiceActivity,
    Animal = Pet,
    Media = MusicOrTelevision,
    Tool = ToolsOrConstruction,
    IndoorMechanical = TrafficOrMachinery,
    Appliance = HouseholdAppliance,
    Impact = ImpactOrContact,
    Unknown = UnknownHighNoise
}

public enum SoundResponseSemanticPresenceRequirement
{
    Present = 0,
    Disappeared = 1,

    // Names the application layer uses for the values above.
    Any = Present,
    DisappearanceStartsExit = Disappeared,
    NotRequired = Any
}

public enum SoundResponseSemanticStabilityMode
{
    SingleWindow = 0,
    Single = SingleWindow,
    ConsecutiveWindows = 1,
    MedianScore = 2,
    SpecifiedOccurrences = 3,

    // Names the application layer uses for the modes above.
    NonConsecutiveWindows = SingleWindow,
    SameSemanticIdentity = SingleWindow,
    MedianConfidence = MedianScore,
    AtLeastWindowsWithinOccurrenceWindow = SpecifiedOccurrences,
    Disabled = SingleWindow,
    MedianWindows = MedianScore,
    WindowCount = SpecifiedOccurrences
}

public enum SoundResponseTriggerPath
{
    FastDsp = 0,
    ProductCategory = 1,
    RawYamNet = 2,
    Combined = 3,
    ManualTest = 4,

    // Names the application layer uses for the fast path; UserDefinedDbaCondition is the legacy
    // (v1) spelling.
    UserDefinedDbaCondition = FastDsp,
    Fast = FastDsp,
}

/// <summary>
/// Decides what happens when the same rule fires again while its sound is still playing.
/// </summary>
public enum SoundResponseRetriggerPolicy
{
    RestartFromBeginning = 0,
    IgnoreWhilePlaying = 1,
    QueueAfterCurrent = 2,

    // Names the application layer uses for the policies above.
    Restart = RestartFromBeginning,
    Ignore = IgnoreWhilePlaying,
    Queue = QueueAfterCurrent
}

/// <summary>
/// Decides what happens when different rules want to play at the same time.
/// </summary>
public enum SoundResponseConcurrencyPolicy
{
    SingleByPriority = 0,
    AllowMix = 1,
    InterruptLowerPriority = 2,
    Queue = 3,

    // Names the application layer uses for the policies above.
    Skip = SingleByPriority,
    Mix = AllowMix
}

public enum SoundResponseHomeActivityPolicy
{
    Respond = 0,
    Ignore = 1,
    DoNotParticipate = 2,

    // Names the application layer uses for the policies above; MonitoringAlreadyActive is the
    // legacy (v1) default.
    RequireHomeActivity = Respond,
    ExcludeHomeActivity = Ignore,
    All = DoNotParticipate,
    MonitoringAlreadyActive = DoNotParticipate,
    Any = DoNotParticipate,
    Independent = DoNotParticipate,
    ActiveOnly = Respond,
    OnlyOnHomeActivity = Respond,
    InactiveOnly = Ignore,
    OnlyOnNonHomeActivity = Ignore
}

/// <summary>
/// Same values as MonitoringContaminationPolicy, so the two can be converted by number; keep them
/// matching.
/// </summary>
public enum SoundResponseMonitoringPolicy
{
    ContinueAndMark = 0,
    PauseNewEvents = 1,
    PauseMonitoring = 2,

    // Names the application layer uses for the policies above.
    None = ContinueAndMark,
    ResumeInNewEpoch = PauseMonitoring
}

public enum SoundResponsePauseMonitoringResumePolicy
{
    ResumeAutomatically = 0,
    RequireManualResume = 1
}

public enum SoundResponseInputDropoutPlaybackPolicy
{
    ContinueWithSuspendedMonitoring = 0,
    Stop = 1,
    Pause = 2
}

public enum SoundResponseOutputEndpointSelectionMode
{
    GlobalDefault = 0,
    SpecificEndpoint = 1,
    FollowWindowsDefault = 2,
    OrderedFallback = FollowWindowsDefault,

    // Names the Wasapi adapter uses for the modes above.
    AppGlobal = GlobalDefault,
    WindowsDefault = FollowWindowsDefault
}

/// <summary>
/// Unlike SoundResponseOutputEndpointSelectionMode, value 0 here means following the Windows
/// default.
/// </summary>
public enum SoundResponseGlobalOutputSelectionMode
{
    FollowWindowsDefault = 0,
    ExplicitSet = 1,

    // Names the Wasapi adapter uses for the modes above.
    WindowsDefault = FollowWindowsDefault,
    ExplicitEndpointSet = ExplicitSet
}

public enum SoundResponseEndpointFallbackPolicy
{
    None = 0,
    GlobalDefault = 1,
    WindowsDefault = 2,

    // Name the Wasapi adapter uses for the global fallback.
    FixedGlobalEndpoint = GlobalDefault,
    PreferredOnly = None,
    GlobalDefaultWithConsent = GlobalDefault,
    WindowsDefaultWithConsent = WindowsDefault
}

public enum SoundResponsePlaybackMode
{
    Once = 0,
    FixedLoopCount = 1,
    FixedDuration = 2,
    UntilUserStops = 3,

    // Names the render request uses for the modes above.
    ExactlyOnce = Once,
    UntilStop = UntilUserStops
}

/// <summary>
/// Rule states roughly follow the firing sequence from Armed through Cooldown; Faulted and Disabled
/// sit outside it.
/// </summary>
public enum SoundResponseRuleState
{
    Disabled = 0,
    EnabledDisarmed = 1,
    Armed = 2,
    Candidate = 3,
    Triggered = 4,
    Starting = 5,
    Playing = 6,
    Stopping = 7,
    Cooldown = 8,
    Faulted = 9,
    Enabled = 10,
    DisarmedConditionFalse = 11,
    CapturingImpact = 12,
    EvidenceReady = 13,
    Queued = 14,
    Resolving = 15,
    CooldownUntil = 16,
    FrequencyLimited = 17,
    PlaybackFailed = 18,
    BlockedByConflict = 19,
    Degraded = 20,
    Error = 21
}

/// <summary>
/// Operation state values are persisted, so the numbers must stay fixed; new states go at the end.
/// </summary>
public enum SoundResponseOperationState
{
    Created = 0,
    Suppressed = 1,
    Enqueued = 2,
    OpeningDevice = 3,
    Rendering = 4,
    StopRequested = 5,
    Completed = 6,
    Failed = 7,
    SemanticUnconfirmed = 8,
    AuditPending = 9,
    /// <summary>
    /// Used after recovery when it cannot be known whether the sound was actually heard.
    /// </summary>
    RecoveredPhysicalOutputUnknown = 10,

    // Names the application layer uses for the states above.
    None = Created,
    Planned = Created,
    Prepared = Created,
    Awaiting = Created,
}

/// <summary>
/// None means the operation was not suppressed; every other value names the reason it was skipped.
/// </summary>
public enum SoundResponseSuppressionReason
{
    None = 0,
    Disarmed = 1,
    RuleDisabled = 2,
    CandidateContaminated = 3,
    StaleContinuity = 4,
    Cooldown = 5,
    DuplicateOperation = 6,
    LowerPriority = 7,
    QueueExpired = 8,
    GlobalStop = 9,
    Sleeping = 10,
    EndpointChanged = 11,
    CandidateContaminationUnknown = 12,
    RequiresMigrationConfirmation = 13,
    SemanticConfirmationLate = 14,
    SameRuleAlreadyActive = 15,
    DailyActivationLimitReached = 16,
    HomeActivityIgnored = 17,
    HomeActivityUnverified = 18,
    EndpointPendingConfirmation = 19,
    ConcurrencyBusy = 20,
    HomeActivityNotPresent = 21,
    PlaybackLibraryEmpty = 22,
    SelectedAssetUnavailable = 23,
    PreparationFailed = 24,
    ConditionNotMatched = 25,
    StateMismatch = 26,
    DailyLimitUnavailable = 27,
    ManualSafetyRejected = 28,
    OutputEndpointMissing = 29,
    PersistenceFailed = 30,
}

public enum SoundResponseStopReason
{
    Completed = 0,
    UserStop = 1,
    GlobalStop = 2,
    DeviceDisconnected = 3,
    Sleep = 4,
    ApplicationExit = 5,
    Failure = 6,
    Preempted = 7,
    SemanticConfirmationTimedOut = 8,
    InputDisconnected = 9,
    QueueExpired = 10,

    // Names the application and WPF layers use for the reasons above.
    PlaybackEnded = Completed,
    InputUnavailable = InputDisconnected,
    ApplicationShutdown = ApplicationExit,
    ServiceShutdown = ApplicationExit,
    OutputFailure = Failure,
    FailureOrDegradation = Failure,
    SemanticConfirmationFailed = SemanticConfirmationTimedOut
}
