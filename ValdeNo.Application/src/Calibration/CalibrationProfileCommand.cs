/*
 * Declares status vocabularies for calibration profiles: limitation flags, reasons a profile
 * cannot be used, save outcomes, load outcomes, and a store interface that loads a result and
 * saves a collection of profiles. Several enums end with alias members that share the numeric
 * value of an earlier member, so both names compare equal.
 */
namespace ValdeNo.Application.Calibration;

/// <summary>
/// Bits combine, so one value can carry both limitations.
/// </summary>
[Flags]
public enum CalibrationProfileLimitation
{
    None = 0,
    EnhancementsNotConfirmedDisabled = 1 << 0,
    RawCaptureNotConfirmedActive = 1 << 1,
    /// <summary>
    /// Union of every defined limitation bit.
    /// </summary>
    Known = EnhancementsNotConfirmedDisabled | RawCaptureNotConfirmedActive,
}

public enum CalibrationProfileAvailabilityReason
{
    Available = 0,
    ProfileNotFound,
    StoreInvalidOrUnsupported,
    StoreReadFailed,
    DeviceChainChanged,
    InputGainUnavailable,
    EnhancementsNotDisabled,
    RawCaptureNotActive,
    BluetoothCapturePath,
    SampleRateTooLow,
    VirtualCapturePath,
    SensitivityMetadataUnavailableOrChanged,
    ProfileFormatUnsupported,
    UnknownCapturePath,
    SensitivityMetadataOutsideSupportedRange,
    /// <summary>
    /// Aliases start here; each equals the earlier member on its right and adds no new value.
    /// </summary>
    None = Available,
    Missing = ProfileNotFound,
    Invalid = StoreInvalidOrUnsupported,
    ProcessingNotBypassed = EnhancementsNotDisabled,
    PhysicalCaptureUnclassified = UnknownCapturePath,
}

public enum CalibrationProfileSaveStatus
{
    Saved = 0,
    InvalidReferenceInput,
    DeviceIneligible,
    StoreInvalidOrUnsupported,
    StoreReadFailed,
    StoreWriteFailed,
    AlreadyCurrent,
    /// <summary>
    /// Success is the same value as Saved (0), so a default-initialized status reads as saved.
    /// </summary>
    Success = Saved,
    InvalidRequest = InvalidReferenceInput,
    Unavailable = DeviceIneligible,
    Invalid = StoreInvalidOrUnsupported,
    Unreadable = StoreReadFailed,
    PersistenceFailed = StoreWriteFailed
}

public enum CalibrationProfileStoreLoadStatus
{
    NotFound = 0,
    Loaded,
    InvalidOrUnsupported,
    Error,
    /// <summary>
    /// NotFound is 0, so a default-initialized load status means nothing was found.
    /// </summary>
    Missing = NotFound,
    Success = Loaded,
    Invalid = InvalidOrUnsupported,
    Unreadable = Error
}

public interface ICalibrationProfileStore
{
    CalibrationProfileStoreLoadResult Load();

    void Save(IReadOnlyCollection<CalibrationProfile> profiles);
}
