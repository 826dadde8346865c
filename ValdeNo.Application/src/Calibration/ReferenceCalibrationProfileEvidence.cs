namespace ValdeNo.Application.Calibration;

/// <summary>
/// Explicit success evidence from a future reference-backed calibration procedure.
/// </summary>
public sealed record ReferenceCalibrationProfileEvidence : CalibrationProfileEvidence
{
    /// <summary>
    /// Initializes reference-backed calibration evidence.
    /// </summary>
    /// <param name="weighting">Reference level weighting associated with the observation.</param>
    /// <param name="averagingWindow">Reference level averaging time associated with the observation.</param>
    /// <param name="observedAWeightedDbfs">Observed digital input level in dBFS.</param>
    /// <param name="referenceSource">Human-attested source of the reference observation.</param>
    /// <param name="environmentDescription">Optional human-attested measurement environment detail.</param>
    /// <param name="note">Optional human-readable evidence note.</param>
    /// <exception cref="ArgumentNullException">
    /// <paramref name="referenceSource" /> is <see langword="null" />.
    /// </exception>
    /// <exception cref="ArgumentException">
    /// <paramref name="referenceSource" /> trims to an empty value.
    /// </exception>
    /// <exception cref="ArgumentOutOfRangeException">
    /// A numeric evidence value is outside its immutable descriptor bounds.
    /// </exception>
    public ReferenceCalibrationProfileEvidence(
        ReferenceCalibrationWeighting weighting,
        TimeSpan averagingWindow,
        double observedAWeightedDbfs,
        string referenceSource,
        string? environmentDescription,
        string? note)
        : base(ValdeNo.Core.Calibration.CalibrationStatus.Reference)
    {
        // Weighting is checked first, so a non-A reading throws for weighting even when the other
        // arguments are also invalid.
        if (weighting != ReferenceCalibrationWeighting.A)
        {
            throw new ArgumentOutOfRangeException(
                nameof(weighting),
                weighting,
                "Only A-weighted reference readings are supported.");
        }

        // Rejects NaN and both infinities before the range test, because NaN fails every
        // comparison and would otherwise pass. The accepted band is -160 to 0 dBFS inclusive, so
        // 0.0 (full scale) is valid while 0.1 is not.
        if (!double.IsFinite(observedAWeightedDbfs) ||
            observedAWeightedDbfs < -160.0 ||
            observedAWeightedDbfs > 0.0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(observedAWeightedDbfs),
                observedAWeightedDbfs,
                "The observed A-weighted digital reading is outside the supported dBFS range.");
        }

        // Both bounds are inclusive and come from ReferenceCalibrationInputValidator, so this
        // constructor enforces the same limits that validator exposes.
        if (averagingWindow < ReferenceCalibrationInputValidator.MinimumAveragingWindow ||
            averagingWindow > ReferenceCalibrationInputValidator.MaximumAveragingWindow)
        {
            throw new ArgumentOutOfRangeException(
                nameof(averagingWindow),
                averagingWindow,
                "The reference averaging window is outside the supported range.");
        }

        // Runs after the numeric checks, so a bad number is reported before a missing source.
        // Whitespace-only input throws ArgumentException, and null throws ArgumentNullException.
        ArgumentException.ThrowIfNullOrWhiteSpace(referenceSource);

        Weighting = weighting;
        AveragingWindow = averagingWindow;
        ObservedAWeightedDbfs = observedAWeightedDbfs;
        // Stored trimmed, so "  Meter A  " becomes "Meter A", and the value is never empty.
        ReferenceSource = referenceSource.Trim();
        // Optional text is normalized: null, empty or whitespace-only all become null, and
        // anything else is trimmed.
        EnvironmentDescription = TrimOptional(environmentDescription);
        Note = TrimOptional(note);
    }

    /// <summary>
    /// Copy constructor for <c>with</c> expressions.
    /// </summary>
    private ReferenceCalibrationProfileEvidence(
        ReferenceCalibrationProfileEvidence original)
        : base(original)
    {
        // Copies the already-validated values without checking them again, so a with expression
        // starts from a valid instance.
        Weighting = original.Weighting;
        AveragingWindow = original.AveragingWindow;
        ObservedAWeightedDbfs = original.ObservedAWeightedDbfs;
        ReferenceSource = original.ReferenceSource;
        EnvironmentDescription = original.EnvironmentDescription;
        Note = original.Note;
    }

    /// <summary>
    /// Gets the human-stated reference weighting convention.
    /// </summary>
    public ReferenceCalibrationWeighting Weighting { get; }

    /// <summary>
    /// Gets the human-stated reference averaging window.
    /// </summary>
    public TimeSpan AveragingWindow { get; }

    /// <summary>
    /// Gets the observed digital input level in dB relative to digital full scale.
    /// </summary>
    public double ObservedAWeightedDbfs { get; }

    /// <summary>
    /// Gets the human-attested reference source.
    /// </summary>
    public string ReferenceSource { get; }

    /// <summary>
    /// Gets the optional human-attested measurement environment.
    /// </summary>
    public string? EnvironmentDescription { get; }

    /// <summary>
    /// Gets the optional human-readable evidence note.
    /// </summary>
    public string? Note { get; }

    /// <summary>
    /// Collapses blank input to null, so callers only need to test for null and never see an empty
    /// string.
    /// </summary>
    private static string? TrimOptional(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }
}
