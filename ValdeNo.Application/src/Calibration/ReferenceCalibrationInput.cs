/*
 * Immutable record of an accepted reference calibration, built only inside this assembly from a
 * request. It copies the numeric fields, trims the reference source, and turns blank optional text
 * into null.
 */
namespace ValdeNo.Application.Calibration;

public sealed record ReferenceCalibrationInput
{
    internal ReferenceCalibrationInput(ReferenceCalibrationRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);

        ReferenceLevelDecibelsA = request.ReferenceLevelDecibelsA;
        ObservedAWeightedDbfs = request.ObservedAWeightedDbfs;
        Weighting = request.Weighting;
        AveragingWindow = request.AveragingWindow;
        EstablishedAtUtc = request.EstablishedAtUtc;
        // Trim assumes a non-null source; the validator rejects blank sources before TryCreate
        // builds this record.
        ReferenceSource = request.ReferenceSource.Trim();
        EnvironmentDescription = TrimOptional(request.EnvironmentDescription);
        Note = TrimOptional(request.Note);
    }

    public double ReferenceLevelDecibelsA { get; }

    public double ObservedAWeightedDbfs { get; }

    public ReferenceCalibrationWeighting Weighting { get; }

    public TimeSpan AveragingWindow { get; }

    public DateTimeOffset EstablishedAtUtc { get; }

    public string ReferenceSource { get; }

    public string? EnvironmentDescription { get; }

    public string? Note { get; }

    /// <summary>
    /// Example: a 94 dBA reference with an observed −30 dBFS gives an offset of 124 dB.
    /// </summary>
    public double AbsoluteOffsetDecibels => ReferenceLevelDecibelsA - ObservedAWeightedDbfs;

    private static string? TrimOptional(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
