/*
 * Outcome of saving a calibration profile, with an optional profile, availability, validation
 * result and message. HasCurrentProfile is true both after a save and when the profile was already
 * current.
 */
namespace ValdeNo.Application.Calibration;

public sealed record CalibrationProfileSaveResult(
    CalibrationProfileSaveStatus Status,
    CalibrationProfile? Profile = null,
    CalibrationProfileAvailability? Availability = null,
    ReferenceCalibrationValidationResult? ReferenceValidation = null,
    string? UserVisibleMessage = null)
{
    public bool IsSaved => Status == CalibrationProfileSaveStatus.Saved;

    public bool IsNoChange => Status == CalibrationProfileSaveStatus.AlreadyCurrent;

    public bool HasCurrentProfile => IsSaved || IsNoChange;
}
