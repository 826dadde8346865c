using System.Runtime.CompilerServices;
using ValdeNo.Core.Calibration;
using ValdeNo.Dsp;

namespace ValdeNo.Application.Calibration;

/// <summary>Validated user-reference inputs, before they are bound to a concrete device.</summary>
public sealed record ReferenceCalibrationRequest(
    double ReferenceLevelDecibelsA,
    double ObservedAWeightedDbfs,
    ReferenceCalibrationWeighting Weighting,
    TimeSpan AveragingWindow,
    DateTimeOffset EstablishedAtUtc,
    string ReferenceSource,
    string? EnvironmentDescription = null,
    string? Note = null);
