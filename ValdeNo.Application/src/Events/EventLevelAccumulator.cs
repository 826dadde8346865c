/*
 * Combines a series of level windows into one event summary by averaging dBA and raw dBFS levels
 * on a duration-weighted energy basis and tracking their peaks. Add skips windows that lack a
 * reading, rejects windows whose calibration status differs from earlier ones, and rejects
 * durations that are not positive. Build then needs at least one accepted window. Energy is stored
 * relative to the loudest level seen so far, so every power of ten stays at or below one.
 */
using ValdeNo.Application.Monitoring;
using ValdeNo.Core.Calibration;
using ValdeNo.Core.Monitoring;

namespace ValdeNo.Application.Events;

/// <summary>Accumulates synchronized monitor levels into an immutable event summary.</summary>
public sealed class EventLevelAccumulator
{
    private double _totalWeight;
    /// <summary>
    /// Peaks start at negative infinity so the first accepted window's value always wins Math.Max.
    /// </summary>
    private double _peakDba = double.NegativeInfinity;
    private double _peakRawDbfs = double.NegativeInfinity;
    /// <summary>
    /// The reference holds the highest level added so far. The scaled energy is the sum of weight
    /// times 10^((level − reference)/10) over all added windows.
    /// </summary>
    private double _dbaReference;
    private double _dbaScaledEnergy;
    private double _rawReference;
    private double _rawScaledEnergy;
    private CalibrationStatus? _calibrationStatus;

    /// <summary>Gets the number of available windows contributing to the summary.</summary>
    public int IncludedWindowCount { get; private set; }

    /// <summary>Gets the duration contributed by all available windows.</summary>
    public TimeSpan IncludedDuration { get; private set; }

    /// <summary>Adds one available, synchronized dBA and raw-level window.</summary>
    /// <param name="window">The synchronized level window to add.</param>
    /// <returns><see langword="true"/> when the window contained both measurements; otherwise, <see langword="false"/>.</returns>
    public bool Add(AnalyzedLevelWindow window)
    {
        ArgumentNullException.ThrowIfNull(window);
        if (!window.Reading.IsAvailable ||
            window.Reading.DecibelsA is not { } dbA ||
            window.Reading.RawDbfs is not { } raw)
        {
            return false;
        }

        var calibrationStatus = window.Reading.Calibration.Status;
        // Once the first accepted window sets a status, every later window must match it. Skipped
        // windows never set or check it.
        if (_calibrationStatus is { } existingStatus && existingStatus != calibrationStatus)
        {
            throw new InvalidOperationException(
                "One event level summary cannot combine different calibration states.");
        }

        double weight = window.Duration.TotalSeconds;
        if (!double.IsFinite(weight) || weight <= 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(window),
                "The level-window duration must be positive and finite.");
        }

        // The status is recorded only after the duration check, so a rejected duration leaves it
        // unset.
        _calibrationStatus = calibrationStatus;
        // isFirst reads the count before it is incremented below, so both calls see the same
        // value. The increment must stay after them.
        AddEnergy(
            dbA,
            weight,
            ref _dbaReference,
            ref _dbaScaledEnergy,
            isFirst: IncludedWindowCount == 0);
        AddEnergy(
            raw,
            weight,
            ref _rawReference,
            ref _rawScaledEnergy,
            isFirst: IncludedWindowCount == 0);
        _totalWeight += weight;
        IncludedWindowCount++;
        IncludedDuration += window.Duration;
        // When a window reports no separate peak, its average level stands in as its peak.
        _peakDba = Math.Max(_peakDba, window.AWeightedPeakDba ?? dbA);
        _peakRawDbfs = Math.Max(_peakRawDbfs, window.RawPeakDbfs ?? raw);
        return true;
    }

    /// <summary>Builds the completed immutable event summary.</summary>
    /// <returns>The event summary.</returns>
    public EventLevelSummary Build()
    {
        if (IncludedWindowCount == 0 || _calibrationStatus is null)
        {
            throw new InvalidOperationException(
                "At least one available level window is required to build an event summary.");
        }

        double levelDba = MeanLevel(_dbaReference, _dbaScaledEnergy, _totalWeight);
        double rawLevel = MeanLevel(_rawReference, _rawScaledEnergy, _totalWeight);
        // The peak is raised to at least the energy average, so a summary never shows a peak below
        // its average.
        double peakDba = Math.Max(_peakDba, levelDba);
        double peakRaw = Math.Max(_peakRawDbfs, rawLevel);
        // Only uncalibrated approximations get ±5 dB bounds. Other statuses leave the bounds null.
        bool approximate = _calibrationStatus == CalibrationStatus.UncalibratedApproximation;
        return new EventLevelSummary(
            averageDecibelsA: levelDba,
            peakDecibelsA: peakDba,
            averageRawDbfs: rawLevel,
            peakRawDbfs: peakRaw,
            calibrationStatus: _calibrationStatus.Value,
            averageLowerBoundDecibelsA: approximate ? levelDba - 5 : null,
            averageUpperBoundDecibelsA: approximate ? levelDba + 5 : null,
            peakLowerBoundDecibelsA: approximate ? peakDba - 5 : null,
            peakUpperBoundDecibelsA: approximate ? peakDba + 5 : null);
    }

    private static void AddEnergy(
        double level,
        double weight,
        ref double reference,
        ref double scaledEnergy,
        bool isFirst)
    {
        if (!double.IsFinite(level))
        {
            throw new ArgumentOutOfRangeException(nameof(level), "A level value must be finite.");
        }

        // The first window sets the reference to its own level, so its scaled energy is just its
        // weight.
        if (isFirst)
        {
            reference = level;
            scaledEnergy = weight;
            return;
        }

        // A louder level becomes the new reference and rescales the earlier energy. With reference
        // 60 and scaled energy 2, adding 70 dB for 1 s gives 2·0.1+1 = 1.2 and reference 70.
        if (level > reference)
        {
            scaledEnergy = (scaledEnergy * Math.Pow(10, (reference - level) / 10)) + weight;
            reference = level;
            return;
        }

        // A quieter or equal level adds its weight scaled down. A 50 dB level for 1 s at reference
        // 60 adds 0.1.
        scaledEnergy += weight * Math.Pow(10, (level - reference) / 10);
    }

    /// <summary>
    /// Converts the weighted mean energy back to decibels. With scaled energy 1.2 over 3 s at
    /// reference 70, this gives 70 + 10·log10(0.4) ≈ 66.0.
    /// </summary>
    private static double MeanLevel(double reference, double scaledEnergy, double totalWeight)
        => reference + (10 * Math.Log10(scaledEnergy / totalWeight));
}
