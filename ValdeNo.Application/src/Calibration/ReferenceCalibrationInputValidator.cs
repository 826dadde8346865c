/*
 * Checks a reference calibration request field by field in a fixed order and returns the first
 * failure found, or a valid result when every check passes. TryCreate runs the same validation and
 * builds the input record only when the request passes, so an input record is never built from a
 * rejected request.
 */
namespace ValdeNo.Application.Calibration;

public static class ReferenceCalibrationInputValidator
{
    /// <summary>
    /// Bounds are inclusive at both ends, and the user messages state the same numbers as fixed
    /// text.
    /// </summary>
    public const double MinimumReferenceLevelDecibelsA = 20.0;
    public const double MaximumReferenceLevelDecibelsA = 140.0;
    public const double MinimumObservedAWeightedDbfs = -160.0;
    public const double MaximumObservedAWeightedDbfs = 0.0;
    public static readonly TimeSpan MinimumAveragingWindow = TimeSpan.FromSeconds(5);
    public static readonly TimeSpan MaximumAveragingWindow = TimeSpan.FromMinutes(5);

    public static ReferenceCalibrationValidationResult Validate(ReferenceCalibrationRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);

        // The finiteness check comes first because NaN fails both range comparisons and would
        // otherwise pass as in range.
        if (!double.IsFinite(request.ReferenceLevelDecibelsA))
        {
            return ReferenceCalibrationValidationResult.Invalid(
                ReferenceCalibrationValidationFailure.ReferenceLevelNotFinite);
        }

        if (request.ReferenceLevelDecibelsA < MinimumReferenceLevelDecibelsA ||
            request.ReferenceLevelDecibelsA > MaximumReferenceLevelDecibelsA)
        {
            return ReferenceCalibrationValidationResult.Invalid(
                ReferenceCalibrationValidationFailure.ReferenceLevelOutsideSupportedRange);
        }

        // Same reasoning as the reference level: reject NaN and infinities before the range test.
        if (!double.IsFinite(request.ObservedAWeightedDbfs))
        {
            return ReferenceCalibrationValidationResult.Invalid(
                ReferenceCalibrationValidationFailure.ObservedAWeightedDbfsNotFinite);
        }

        if (request.ObservedAWeightedDbfs < MinimumObservedAWeightedDbfs ||
            request.ObservedAWeightedDbfs > MaximumObservedAWeightedDbfs)
        {
            return ReferenceCalibrationValidationResult.Invalid(
                ReferenceCalibrationValidationFailure.ObservedAWeightedDbfsOutsideSupportedRange);
        }

        // Only A weighting is accepted, so any other enum value, including an undefined cast
        // integer, fails.
        if (request.Weighting != ReferenceCalibrationWeighting.A)
        {
            return ReferenceCalibrationValidationResult.Invalid(
                ReferenceCalibrationValidationFailure.UnsupportedWeighting);
        }

        // Inclusive window: exactly 5 s and exactly 5 min both pass.
        if (request.AveragingWindow < MinimumAveragingWindow)
        {
            return ReferenceCalibrationValidationResult.Invalid(
                ReferenceCalibrationValidationFailure.AveragingWindowTooShort);
        }

        if (request.AveragingWindow > MaximumAveragingWindow)
        {
            return ReferenceCalibrationValidationResult.Invalid(
                ReferenceCalibrationValidationFailure.AveragingWindowTooLong);
        }

        // Required because the input constructor trims this string without a null check.
        if (string.IsNullOrWhiteSpace(request.ReferenceSource))
        {
            return ReferenceCalibrationValidationResult.Invalid(
                ReferenceCalibrationValidationFailure.ReferenceSourceMissing);
        }

        // Only a zero offset counts; the same instant written with a +08:00 offset is still
        // rejected.
        if (request.EstablishedAtUtc.Offset != TimeSpan.Zero)
        {
            return ReferenceCalibrationValidationResult.Invalid(
                ReferenceCalibrationValidationFailure.EstablishedAtNotUtc);
        }

        return ReferenceCalibrationValidationResult.Valid();
    }

    /// <summary>
    /// On failure, input is null and validation holds the first failure; on success, input carries
    /// the trimmed text.
    /// </summary>
    public static bool TryCreate(
        ReferenceCalibrationRequest request,
        out ReferenceCalibrationInput? input,
        out ReferenceCalibrationValidationResult validation)
    {
        validation = Validate(request);
        if (!validation.IsValid)
        {
            input = null;
            return false;
        }

        input = new ReferenceCalibrationInput(request);
        return true;
    }
}
