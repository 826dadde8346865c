/*
 * Declares calibration enums and a result record that carries one validation failure, where None
 * means valid. The Valid and Invalid factories keep an invalid result from carrying None, and
 * UserVisibleMessage maps each failure to a fixed Chinese message that repeats the validator's
 * limits as literal text.
 */
namespace ValdeNo.Application.Calibration;

public enum AutomaticCalibrationEvidenceKind
{
    WindowsSensitivityMetadata = 1,
    ExactLocalDeviceProfile = 2
}

public enum ReferenceCalibrationWeighting
{
    A = 1,
    /// <summary>
    /// Alias with the same value as A.
    /// </summary>
    AWeighted = A
}

public enum ReferenceCalibrationValidationFailure
{
    /// <summary>
    /// Zero means no failure, so a result built from the default value reports as valid.
    /// </summary>
    None = 0,
    ReferenceLevelNotFinite,
    ReferenceLevelOutsideSupportedRange,
    ObservedAWeightedDbfsNotFinite,
    ObservedAWeightedDbfsOutsideSupportedRange,
    UnsupportedWeighting,
    AveragingWindowTooShort,
    AveragingWindowTooLong,
    ReferenceSourceMissing,
    EstablishedAtNotUtc
}

public sealed record ReferenceCalibrationValidationResult
{
    /// <summary>
    /// The public constructor accepts any value, None included; only Invalid rejects None.
    /// </summary>
    public ReferenceCalibrationValidationResult(ReferenceCalibrationValidationFailure Failure)
    {
        this.Failure = Failure;
    }

    public ReferenceCalibrationValidationFailure Failure { get; init; }

    public bool IsValid => Failure == ReferenceCalibrationValidationFailure.None;

    /// <summary>
    /// Throws for values outside the enum, such as cast integers, instead of returning a generic
    /// message.
    /// </summary>
    public string UserVisibleMessage =>
        Failure switch
        {
            ReferenceCalibrationValidationFailure.None =>
                "参考校准输入格式完整；仍需由用户确认参考设备和稳定声场。",
            ReferenceCalibrationValidationFailure.ReferenceLevelNotFinite =>
                "参考读数必须是有限的 A 计权 dBA 数值。",
            ReferenceCalibrationValidationFailure.ReferenceLevelOutsideSupportedRange =>
                "参考读数必须在 20 到 140 dBA 的产品输入范围内。",
            ReferenceCalibrationValidationFailure.ObservedAWeightedDbfsNotFinite =>
                "当前麦克风的 A 计权 dBFS 读数必须是有限数值。",
            ReferenceCalibrationValidationFailure.ObservedAWeightedDbfsOutsideSupportedRange =>
                "当前麦克风的 A 计权 dBFS 读数必须在 -160 到 0 dBFS 之间。",
            ReferenceCalibrationValidationFailure.UnsupportedWeighting =>
                "参考读数必须使用 A 计权，不能把其他计权方式当作 A 计权。",
            ReferenceCalibrationValidationFailure.AveragingWindowTooShort =>
                "参考校准至少需要 5 秒稳定声场的平均值。",
            ReferenceCalibrationValidationFailure.AveragingWindowTooLong =>
                "参考校准平均窗口不能超过 5 分钟；请重新取当前稳定声场的读数。",
            ReferenceCalibrationValidationFailure.ReferenceSourceMissing =>
                "请填写参考声级计或已校准参考设备的说明。",
            ReferenceCalibrationValidationFailure.EstablishedAtNotUtc =>
                "校准时间必须以 UTC 时刻保存。",
            _ => throw new ArgumentOutOfRangeException(nameof(Failure), Failure,
                "Unknown reference-calibration validation failure.")
        };

    public static ReferenceCalibrationValidationResult Valid() =>
        new(ReferenceCalibrationValidationFailure.None);

    /// <summary>
    /// Rejects None so an invalid result always carries a real failure.
    /// </summary>
    public static ReferenceCalibrationValidationResult Invalid(
        ReferenceCalibrationValidationFailure failure)
    {
        if (failure == ReferenceCalibrationValidationFailure.None)
        {
            throw new ArgumentOutOfRangeException(
                nameof(failure),
                failure,
                "An invalid result requires an invalid failure value.");
        }

        return new ReferenceCalibrationValidationResult(failure);
    }

    /// <summary>
    /// Allows positional patterns that match on the failure.
    /// </summary>
    public void Deconstruct(out ReferenceCalibrationValidationFailure Failure)
    {
        Failure = this.Failure;
    }
}
