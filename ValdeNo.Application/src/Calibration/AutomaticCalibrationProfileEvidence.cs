using ValdeNo.Core.Calibration;

namespace ValdeNo.Application.Calibration;

/// <summary>Reviewer-visible base for non-manual calibration evidence.</summary>
public abstract record CalibrationProfileEvidence
{
    protected CalibrationProfileEvidence(CalibrationStatus status)
    {
        // Both calibrated statuses pass here; any other status, such as uncalibrated, is rejected.
        if (status is not (CalibrationStatus.Automatic or CalibrationStatus.Reference))
        {
            throw new ArgumentOutOfRangeException(nameof(status), status, "Profile evidence requires a calibrated status.");
        }

        Status = status;
    }

    /// <summary>Automatic for same-device profiles, Reference for a certified external reference.</summary>
    public CalibrationStatus Status { get; }
}

/// <summary>
/// Redacted, loss-free evidence for an automatic profile. The definition object itself remains internal because it
/// contains the exact native endpoint/capability fingerprint; this value exposes only the derivation kind and any
/// exact sensitivity value used, without accepting raw samples or a settable dB value.
/// </summary>
public sealed record AutomaticCalibrationProfileEvidence : CalibrationProfileEvidence
{
    public AutomaticCalibrationProfileEvidence(
        AutomaticCalibrationEvidenceKind evidenceKind,
        double? observedSensitivityInDbfs2) : base(CalibrationStatus.Automatic)
    {
        // An undefined numeric cast of the enum would otherwise fall into the local-device branch
        // below.
        if (!Enum.IsDefined(evidenceKind))
        {
            throw new ArgumentOutOfRangeException(
                nameof(evidenceKind),
                evidenceKind,
                "Unknown automatic-calibration evidence kind.");
        }

        // Mirrors the profile definition's rules so evidence cannot claim a sensitivity that a
        // profile could not have held.
        if (evidenceKind == AutomaticCalibrationEvidenceKind.WindowsSensitivityMetadata)
        {
            // Uses the definition's range check, so the two types always agree on the supported
            // range of -120 to 0.
            if (observedSensitivityInDbfs2 is not { } sensitivity ||
                !AutomaticCalibrationProfileDefinition.IsSupportedWindowsSensitivity(sensitivity))
            {
                throw new ArgumentException(
                    "Windows-sensitivity evidence requires the exact observed metadata value in the supported physical range.",
                    nameof(observedSensitivityInDbfs2));
            }
        }
        else if (observedSensitivityInDbfs2 is not null)
        {
            throw new ArgumentException(
                "Exact local-device evidence must not invent Windows sensitivity metadata.",
                nameof(observedSensitivityInDbfs2));
        }

        EvidenceKind = evidenceKind;
        ObservedSensitivityInDbfs2 = observedSensitivityInDbfs2;
    }

    public AutomaticCalibrationEvidenceKind EvidenceKind { get; }

    /// <summary>Present only for synthetic-free Windows sensitivity metadata, on the engine's full-scale axis.</summary>
    public double? ObservedSensitivityInDbfs2 { get; }
}
