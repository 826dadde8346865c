/*
 * Supplies UTC wall time and monotonic time from a stopwatch started when this instance is
 * created, tagged with an epoch identifier fixed per instance.
 */
using ValdeNo.Core.Ports;
using ValdeNo.Core.Time;

namespace ValdeNo.Adapters.Wasapi;

public sealed class SystemWasapiClock : IClock
{
    private readonly System.Diagnostics.Stopwatch _stopwatch = System.Diagnostics.Stopwatch.StartNew();
    private readonly MonotonicEpochId _epoch = MonotonicEpochId.New();

    public DateTimeOffset UtcNow => DateTimeOffset.UtcNow;

    public MonotonicTimestamp MonotonicNow => new(_stopwatch.Elapsed);

    public MonotonicEpochId MonotonicEpoch => _epoch;
}
