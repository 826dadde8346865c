/*
 * Decides whether a calibration profile can be used or created for one audio device snapshot,
 * returning either an available result with limitation flags or an unavailable result carrying the
 * first failed check's reason. The two device-chain methods test only the snapshot, with the
 * automatic one far stricter than the reference one. Evaluate first checks the stored profile
 * itself (format version, fingerprint and, for sensitivity-based automatic evidence, unchanged
 * sensitivity), then dispatches on the profile's status to the matching device-chain check.
 * EvaluateAutomatic and EvaluateReference first confirm that status and evidence type match before
 * delegating to Evaluate.
 */
using ValdeNo.Core.Devices;

namespace ValdeNo.Application.Calibration;

/// <summary>
/// Evaluates automatic and reference profiles against one concrete device resource snapshot.
/// </summary>
public static class CalibrationProfileEligibility
{
    /// <summary>Exclusive minimum sample rate in Hz for calibratable capture chains.</summary>
    public const int MinimumCalibratableSampleRateHzExclusive = 8000;

    /// <summary>
    /// Runs the checks in a fixed order and returns at the first failure, so only one reason is
    /// reported; for example a Bluetooth snapshot that also lacks an input gain value yields
    /// InputGainUnavailable, not BluetoothCapturePath. Passing every check returns Available with
    /// no limitation flags.
    /// </summary>
    public static CalibrationProfileAvailability EvaluateAutomaticDeviceChain(AudioDeviceSnapshot device)
    {
        ArgumentNullException.ThrowIfNull(device);

        if (!device.InputGainPercent.HasValue)
        {
            return CalibrationProfileAvailability.Unavailable(
                CalibrationProfileAvailabilityReason.InputGainUnavailable);
        }

        if (device.Kind == AudioDeviceKind.Unknown)
        {
            return CalibrationProfileAvailability.Unavailable(
                CalibrationProfileAvailabilityReason.UnknownCapturePath);
        }

        if (device.Kind == AudioDeviceKind.Bluetooth)
        {
            return CalibrationProfileAvailability.Unavailable(
                CalibrationProfileAvailabilityReason.BluetoothCapturePath);
        }

        if (device.Kind == AudioDeviceKind.Virtual)
        {
            return CalibrationProfileAvailability.Unavailable(
                CalibrationProfileAvailabilityReason.VirtualCapturePath);
        }

        // The bound is exclusive: 8000 Hz is rejected, while 16000 Hz passes.
        if (device.Format.SampleRate <= MinimumCalibratableSampleRateHzExclusive)
        {
            return CalibrationProfileAvailability.Unavailable(
                CalibrationProfileAvailabilityReason.SampleRateTooLow);
        }

        // Sensitivity must be present before its range is checked; absence maps to the same reason
        // that Evaluate uses when stored and current values disagree.
        if (device.SensitivityInDbfs2 is not { } sensitivity)
        {
            return CalibrationProfileAvailability.Unavailable(
                CalibrationProfileAvailabilityReason.SensitivityMetadataUnavailableOrChanged);
        }

        if (!AutomaticCalibrationProfileDefinition.IsSupportedWindowsSensitivity(sensitivity))
        {
            return CalibrationProfileAvailability.Unavailable(
                CalibrationProfileAvailabilityReason.SensitivityMetadataOutsideSupportedRange);
        }

        // Only a confirmed Disabled state passes; Unknown and Enabled both fail the automatic
        // path.
        if (device.Enhancements != DeviceProcessingState.Disabled)
        {
            return CalibrationProfileAvailability.Unavailable(
                CalibrationProfileAvailabilityReason.EnhancementsNotDisabled);
        }

        if (device.RawCapture != RawCaptureState.Active)
        {
            return CalibrationProfileAvailability.Unavailable(
                CalibrationProfileAvailabilityReason.RawCaptureNotActive);
        }

        return CalibrationProfileAvailability.Available(CalibrationProfileLimitation.None);
    }

    /// <summary>
    /// Looser than the automatic chain: an Unknown device kind is accepted, sensitivity metadata is
    /// not consulted, and unconfirmed enhancement or raw-capture state becomes limitation flags
    /// instead of a rejection. Hard failures still return at the first one, in the order input
    /// gain, Bluetooth, virtual, sample rate, enabled enhancements.
    /// </summary>
    public static CalibrationProfileAvailability EvaluateReferenceDeviceChain(AudioDeviceSnapshot device)
    {
        ArgumentNullException.ThrowIfNull(device);

        if (!device.InputGainPercent.HasValue)
        {
            return CalibrationProfileAvailability.Unavailable(
                CalibrationProfileAvailabilityReason.InputGainUnavailable);
        }

        if (device.Kind == AudioDeviceKind.Bluetooth)
        {
            return CalibrationProfileAvailability.Unavailable(
                CalibrationProfileAvailabilityReason.BluetoothCapturePath);
        }

        if (device.Kind == AudioDeviceKind.Virtual)
        {
            return CalibrationProfileAvailability.Unavailable(
                CalibrationProfileAvailabilityReason.VirtualCapturePath);
        }

        if (device.Format.SampleRate <= MinimumCalibratableSampleRateHzExclusive)
        {
            return CalibrationProfileAvailability.Unavailable(
                CalibrationProfileAvailabilityReason.SampleRateTooLow);
        }

        // Enabled is the only enhancement state that rejects here. Unknown is carried forward
        // as a limitation below, and Disabled passes without any flag.
        if (device.Enhancements == DeviceProcessingState.Enabled)
        {
            return CalibrationProfileAvailability.Unavailable(
                CalibrationProfileAvailabilityReason.EnhancementsNotDisabled);
        }

        // Reference-assisted profiles allow unknown observations only as conservative limitations.
        var limitations = CalibrationProfileLimitation.None;
        if (device.Enhancements == DeviceProcessingState.Unknown)
        {
            limitations |= CalibrationProfileLimitation.EnhancementsNotConfirmedDisabled;
        }

        // Any raw state other than Active adds a flag; flags combine with OR, so Unknown
        // enhancements plus inactive raw capture yield Available carrying both
        // EnhancementsNotConfirmedDisabled and RawCaptureNotConfirmedActive.
        if (device.RawCapture != RawCaptureState.Active)
        {
            limitations |= CalibrationProfileLimitation.RawCaptureNotConfirmedActive;
        }

        return CalibrationProfileAvailability.Available(limitations);
    }

    /// <summary>
    /// Checks the stored profile before the device chain: only format version 1 is accepted, and
    /// the profile's fingerprint must equal the snapshot's. The final dispatch throws for any
    /// status other than Automatic or Reference, so callers passing stored profiles through here
    /// surface such a status as an exception.
    /// </summary>
    public static CalibrationProfileAvailability Evaluate(
        CalibrationProfile profile,
        AudioDeviceSnapshot device)
    {
        ArgumentNullException.ThrowIfNull(profile);
        ArgumentNullException.ThrowIfNull(device);

        if (profile.ProfileFormatVersion != 1)
        {
            return CalibrationProfileAvailability.Unavailable(
                CalibrationProfileAvailabilityReason.ProfileFormatUnsupported);
        }

        if (profile.DeviceChainFingerprint != device.Fingerprint)
        {
            return CalibrationProfileAvailability.Unavailable(
                CalibrationProfileAvailabilityReason.DeviceChainChanged);
        }

        // Only automatic evidence of the Windows-sensitivity kind gets this comparison; other
        // automatic evidence kinds and reference evidence go straight to the device-chain check.
        if (profile.Evidence is AutomaticCalibrationProfileEvidence
            {
                EvidenceKind: AutomaticCalibrationEvidenceKind.WindowsSensitivityMetadata
            } automaticEvidence)
        {
            // The stored observed sensitivity and the current one must both exist, both lie in the
            // supported range and be exactly equal; any mismatch invalidates the profile even
            // though the device fingerprint still matches.
            if (device.SensitivityInDbfs2 is not { } currentSensitivity
                || automaticEvidence.ObservedSensitivityInDbfs2 is not { } observedSensitivity
                || !AutomaticCalibrationProfileDefinition.IsSupportedWindowsSensitivity(currentSensitivity)
                || !AutomaticCalibrationProfileDefinition.IsSupportedWindowsSensitivity(observedSensitivity)
                || currentSensitivity != observedSensitivity)
            {
                return CalibrationProfileAvailability.Unavailable(
                    CalibrationProfileAvailabilityReason.SensitivityMetadataUnavailableOrChanged);
            }
        }

        return profile.Record.Status switch
        {
            ValdeNo.Core.Calibration.CalibrationStatus.Automatic =>
                EvaluateAutomaticDeviceChain(device),
            ValdeNo.Core.Calibration.CalibrationStatus.Reference =>
                EvaluateReferenceDeviceChain(device),
            _ => throw new ArgumentOutOfRangeException(
                nameof(profile),
                profile.Record.Status,
                "A local calibration profile must have a calibrated status.")
        };
    }

    /// <summary>
    /// Returns ProfileNotFound unless the profile has Automatic status and automatic evidence, so a
    /// profile of the other kind is treated as absent; otherwise the full Evaluate path runs, which
    /// also null-checks the device.
    /// </summary>
    public static CalibrationProfileAvailability EvaluateAutomatic(
        CalibrationProfile profile,
        AudioDeviceSnapshot device)
    {
        ArgumentNullException.ThrowIfNull(profile);

        if (profile.Record.Status != ValdeNo.Core.Calibration.CalibrationStatus.Automatic
            || profile.Evidence is not AutomaticCalibrationProfileEvidence)
        {
            return CalibrationProfileAvailability.Unavailable(
                CalibrationProfileAvailabilityReason.ProfileNotFound);
        }

        return Evaluate(profile, device);
    }

    /// <summary>
    /// Mirror of EvaluateAutomatic for Reference status with reference evidence.
    /// </summary>
    public static CalibrationProfileAvailability EvaluateReference(
        CalibrationProfile profile,
        AudioDeviceSnapshot device)
    {
        ArgumentNullException.ThrowIfNull(profile);

        if (profile.Record.Status != ValdeNo.Core.Calibration.CalibrationStatus.Reference
            || profile.Evidence is not ReferenceCalibrationProfileEvidence)
        {
            return CalibrationProfileAvailability.Unavailable(
                CalibrationProfileAvailabilityReason.ProfileNotFound);
        }

        return Evaluate(profile, device);
    }
}
