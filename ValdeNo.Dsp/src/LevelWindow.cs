/*
 * Groups one window's index, duration, metrics, dBA estimate and audio health.
 */
namespace ValdeNo.Dsp;

public readonly record struct LevelWindow(
    long WindowIndex,
    TimeSpan Duration,
    SignalMetrics Unweighted,
    SignalMetrics AWeighted,
    MeasurementEstimate Measurement,
    AudioHealth Health);
