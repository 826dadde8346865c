/*
 * Holds the status enums that describe capture input quality. Most of them start with Unknown at
 * 0, so an unset field reads as Unknown, and several add aliases that share an existing value.
 */
namespace ValdeNo.Application.Monitoring;

public enum InputQualityGrade
{
    /// <summary>
    /// Checking is 0, so a grade that was never set reads as Checking.
    /// </summary>
    Checking,
    Good,
    Usable,
    Limited,
    Unavailable
}

public enum CaptureOverflowStatus
{
    Unknown,
    NotObserved,
    Observed,
    NotProvided = Unknown
}

public enum CallbackAnalysisLatencyStatus
{
    Unknown,
    NotObserved,
    Observed
}

public enum AgcPumpingStatus
{
    Unknown,
    NotObserved,
    Suspected,
    Insufficient = Unknown
}

public enum EffectiveBandwidthStatus
{
    Unknown,
    NotObserved,
    LimitedBySampleRate,
    Insufficient = Unknown,
    Reduced = LimitedBySampleRate,
    /// <summary>
    /// Adequate shares NotObserved's value, so an adequate bandwidth and one with no limit observed
    /// are stored as the same number.
    /// </summary>
    Adequate = NotObserved
}

public enum SignalToNoiseStatus
{
    Unknown,
    NotObserved,
    Available,
    NotEnoughData = Unknown
}

public enum RuntimeModelAvailabilityStatus
{
    NotRun,
    Available,
    NotAvailable
}

public enum RuntimeModelUnavailableReason
{
    None,
    NotObserved,
    Disabled,
    AssetMissing,
    DependencyUnavailable,
    InitializationFailed,
    InferenceFailed,
    Unknown
}

public enum RawCaptureMetadataStatus
{
    Unknown,
    Active,
    Requested,
    NotSupported,
    Absent = Unknown
}

public enum SensitivityMetadataStatus
{
    Unknown,
    Reasonable,
    OutsideSupportedRange,
    NotProvided = Unknown
}
