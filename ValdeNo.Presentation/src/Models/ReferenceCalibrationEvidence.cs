/*
 * Enumerations for how calibration is displayed and for how far a live reference-calibration
 * observation has progressed.
 */
namespace ValdeNo.Presentation.Models;

public enum CalibrationDisplayState
{
    Uncalibrated,
    DeviceAutoCalibrated,
    ReferenceCalibrated
}

public enum ReferenceCalibrationObservationState
{
    WaitingForLiveAudio,
    CollectingStableWindow,
    NotStableOrContinuous,
    ReadyForUserConfirmation,
    TimingUnavailableOrStale
}
