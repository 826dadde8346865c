/*
 * Fixed-numbered kinds of system gap and of audited actions. Gap kinds cover outages from the
 * device, permissions, muting, the stream, sleep, dropped frames and disk writes. Audit actions
 * span sessions, events, gaps, configuration, home activity and sound-response rules.
 */
namespace ValdeNo.Core.Monitoring;

public enum SystemGapKind
{
    DeviceDisconnected = 0,
    CapturePermissionDenied = 1,
    InputMuted = 2,
    InputStreamFault = 3,
    SystemSleeping = 4,
    DroppedFrames = 5,
    DiskWriteFailure = 6
}

public enum AuditAction
{
    SessionStarted = 0,
    SessionStopped = 1,
    DeviceChanged = 2,
    CalibrationChanged = 3,
    EventRecorded = 4,
    EventLocked = 5,
    EventDeleted = 6,
    EventExported = 7,
    SystemGapOpened = 8,
    SystemGapClosed = 9,
    /// <summary>
    /// SettingChanged is an alias for this value (10), so the two names compare equal and ToString
    /// may return either one.
    /// </summary>
    ConfigurationChanged = 10,
    EventRecycled = 11,
    EventRestored = 12,
    EventUnlocked = 13,
    EventDeletionClaimed = 14,
    SessionInterruptedUncleanly = 15,
    SystemGapInterruptedUncleanly = 16,
    EventRecoveredAfterUncleanShutdown = 17,
    AuditGapDetected = 18,
    EventReviewAppended = 19,
    HomeActivityDeclared = 20,
    SoundResponseRuleCreated = 21,
    SoundResponseRuleRevised = 22,
    SoundResponseRuleEnabled = 23,
    SoundResponseRuleDisabled = 24,
    SoundResponseTriggered = 25,
    SoundResponseSuppressed = 26,
    SoundResponseStarted = 27,
    SoundResponseStopped = 28,
    SoundResponseFailed = 29,
    SoundResponseRecovered = 30,
    SoundResponseAssetChanged = 31,
    SoundResponseOutputDeviceChanged = 32,

    // Names the application layer uses for the actions above.
    SettingChanged = ConfigurationChanged
}
