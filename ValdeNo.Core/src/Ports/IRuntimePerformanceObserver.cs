/*
 * Receives a capture callback's duration as Stopwatch ticks plus the tick frequency.
 */
namespace ValdeNo.Core.Ports;

public interface IRuntimePerformanceObserver
{
    void ObserveCaptureCallbackDuration(
        long stopwatchTicks,
        long stopwatchFrequency);
}
