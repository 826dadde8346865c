using ValdeNo.Core.Devices;

namespace ValdeNo.Application.Calibration;

/// <summary>
/// An immutable same-device automatic profile. Construct it only after the exact declared capability, origin,
/// and acoustic component graph of the ready selected WASAPI chain has been verified; a profile is not an
/// authorization that raw signed PCM 16 (or PCM 32) producer callback frames are available.
/// </summary>
public sealed record AutomaticCalibrationProfileDefinition
{
    /// <summary>
    /// Reference level for the sensitivity metadata, which is expressed as dBFS at 94 dB SPL.
    /// </summary>
    private const double ReferenceSoundPressureLevelDecibels = 94.0;

    /// <summary>Lowest Windows sensitivity evidence that can be represented without logarithmic overflow.</summary>
    public const double MinimumSupportedSensitivityInDbfs2 = -120.0;

    /// <summary>Highest physically meaningful full-scale-referred sensitivity evidence.</summary>
    public const double MaximumSupportedSensitivityInDbfs2 = 0.0;

    /// <summary>
    /// Private so that instances come only from the two factories, each of which fixes the evidence
    /// kind and binds to the supplied device.
    /// </summary>
    private AutomaticCalibrationProfileDefinition(
        CalibrationProfileDeviceBinding deviceBinding,
        AutomaticCalibrationEvidenceKind evidenceKind,
        double absoluteOffsetDecibels,
        string source,
        string profileVersion,
        DateTimeOffset establishedAtUtc,
        double? observedSensitivityInDbfs2)
    {
        ArgumentNullException.ThrowIfNull(deviceBinding);
        if (!Enum.IsDefined(evidenceKind))
        {
            throw new ArgumentOutOfRangeException(
                nameof(evidenceKind),
                evidenceKind,
                "Unknown automatic-calibration evidence kind.");
        }

        // Local-device offsets are only checked for finiteness; they have no range limit.
        if (!double.IsFinite(absoluteOffsetDecibels))
        {
            throw new ArgumentOutOfRangeException(
                nameof(absoluteOffsetDecibels),
                absoluteOffsetDecibels,
                "The automatic calibration offset must be finite.");
        }

        ArgumentException.ThrowIfNullOrWhiteSpace(source);
        ArgumentException.ThrowIfNullOrWhiteSpace(profileVersion);
        // Only a zero offset is accepted; a local time with the same instant still fails.
        if (establishedAtUtc.Offset != TimeSpan.Zero)
        {
            throw new ArgumentException("The automatic profile timestamp must be UTC.", nameof(establishedAtUtc));
        }

        if (evidenceKind == AutomaticCalibrationEvidenceKind.WindowsSensitivityMetadata)
        {
            // Null, non-finite or out-of-range metadata is rejected even when the caller supplied
            // a matching offset.
            if (observedSensitivityInDbfs2 is not { } sensitivity || !IsSupportedWindowsSensitivity(sensitivity))
            {
                throw new ArgumentException(
                    "A Windows-sensitivity profile requires an exact finite metadata value in the supported physical range observed on the bound chain.",
                    nameof(observedSensitivityInDbfs2));
            }

            // The src-009 sign/direction convention is
            // measured physical dB SPL = max(stereo 0 dBFS RMS) +
            // (94 dB - observed Windows sensitivity in dBFS). Do not reinterpret 0 dB as
            // zero SPL or make a separate legacy/normalized conversion here.
            var expectedOffset = ReferenceSoundPressureLevelDecibels - sensitivity;
            // Exact equality works because FromWindowsSensitivityMetadata computes the offset with
            // the same expression; any other arithmetic path, even one rounding differently, would
            // be rejected.
            if (absoluteOffsetDecibels != expectedOffset)
            {
                throw new ArgumentException(
                    "A Windows-sensitivity profile must derive its offset directly from the observed sensitivity metadata.",
                    nameof(absoluteOffsetDecibels));
            }
        }
        else if (observedSensitivityInDbfs2 is not null)
        {
            throw new ArgumentException(
                "An exact local-device profile does not carry synthetic Windows sensitivity metadata.",
                nameof(observedSensitivityInDbfs2));
        }

        DeviceBinding = deviceBinding;
        EvidenceKind = evidenceKind;
        AbsoluteOffsetDecibels = absoluteOffsetDecibels;
        Source = source.Trim();
        ProfileVersion = profileVersion.Trim();
        EstablishedAtUtc = establishedAtUtc;
        ObservedSensitivityInDbfs2 = observedSensitivityInDbfs2;
    }

    /// <summary>The exact device object and endpoint identity that must remain selected.</summary>
    public CalibrationProfileDeviceBinding DeviceBinding { get; }

    /// <summary>The read-only same-origin version of <see cref="DeviceBinding" />.</summary>
    public DeviceChainFingerprint DeviceChainFingerprint => DeviceBinding.DeviceChainFingerprint;

    /// <summary>The derivation used by this finite offset.</summary>
    public AutomaticCalibrationEvidenceKind EvidenceKind { get; }

    public double AbsoluteOffsetDecibels { get; }
    public string Source { get; }
    public string ProfileVersion { get; }
    public DateTimeOffset EstablishedAtUtc { get; }

    /// <summary>Present only for synthetic-free Windows sensitivity metadata, on the engine's full-scale axis.</summary>
    public double? ObservedSensitivityInDbfs2 { get; }

    /// <summary>Whether Windows sensitivity metadata is exact and within the supported conversion range.</summary>
    public static bool IsSupportedWindowsSensitivity(double sensitivityInDbfs2) =>
        double.IsFinite(sensitivityInDbfs2) &&
        sensitivityInDbfs2 >= MinimumSupportedSensitivityInDbfs2 &&
        sensitivityInDbfs2 <= MaximumSupportedSensitivityInDbfs2;

    /// <summary>
    /// Creates an experimental, explicitly lower-confidence profile from exact reported device metadata.
    /// A caller must separately verify that the same selected supported chain produced the stereo PCM
    /// callback evidence on which this affine profile is applied (Gate DG-004). It is neither a
    /// certified calibration nor a manufacturer-guaranteed absolute dB value.
    /// </summary>
    public static AutomaticCalibrationProfileDefinition FromWindowsSensitivityMetadata(
        AudioDeviceSnapshot device,
        string profileVersion,
        DateTimeOffset establishedAtUtc,
        string source = "Windows 麦克风灵敏度元数据（待本机处理链资格检查）")
    {
        ArgumentNullException.ThrowIfNull(device);
        // The same range check as the constructor, repeated here so a device without usable
        // metadata fails with InvalidOperationException before any binding is built.
        if (device.SensitivityInDbfs2 is not { } sensitivity || !IsSupportedWindowsSensitivity(sensitivity))
        {
            throw new InvalidOperationException(
                $"当前设备未提供 {MinimumSupportedSensitivityInDbfs2:0} 到 {MaximumSupportedSensitivityInDbfs2:0} dBFS@94 dB SPL 范围内的 Windows 麦克风灵敏度元数据，不能创建设备自动校准档案。");
        }

        return new AutomaticCalibrationProfileDefinition(
            CalibrationProfileDeviceBinding.From(device),
            AutomaticCalibrationEvidenceKind.WindowsSensitivityMetadata,
            ReferenceSoundPressureLevelDecibels - sensitivity,
            source,
            profileVersion,
            establishedAtUtc,
            sensitivity);
    }

    /// <summary>
    /// Applies an exact already-established offset for the verified local device/chain. No synthetic
    /// sensitivity metadata is stored or interpreted by this path.
    /// </summary>
    public static AutomaticCalibrationProfileDefinition FromExactLocalDeviceProfile(
        AudioDeviceSnapshot device,
        double absoluteOffsetDecibels,
        string source,
        string profileVersion,
        DateTimeOffset establishedAtUtc)
    {
        ArgumentNullException.ThrowIfNull(device);
        return new AutomaticCalibrationProfileDefinition(
            CalibrationProfileDeviceBinding.From(device),
            AutomaticCalibrationEvidenceKind.ExactLocalDeviceProfile,
            absoluteOffsetDecibels,
            source,
            profileVersion,
            establishedAtUtc,
            null);
    }
}
