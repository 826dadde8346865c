/*
 * Collects runtime performance figures: three fixed-bucket duration histograms for capture
 * callback duration, analysis latency and display latency, plus the first displayed dBA reading
 * and the model's availability. Each histogram updates lock-free with Interlocked counters on a
 * state object that Reset swaps out. The scalar first-dBA and model fields are guarded by _gate.
 * StartCaptureAttempt should run before ObserveFirstDbaDisplayed if the attempt-to-display latency
 * is wanted. Snapshot copies the scalars under the lock and then reads each histogram separately.
 */
using System.Threading;
using ValdeNo.Core.Ports;
using ValdeNo.Core.Time;
namespace ValdeNo.Application.Monitoring;
public sealed class RuntimePerformanceProbe : IRuntimePerformanceObserver
{
    /// <summary>
    /// The default uses all 18 upper bounds in the table.
    /// </summary>
    public const int DefaultBucketCount = RuntimePerformanceProbe.DurationReservoir.MaximumBucketCount;
    private readonly DurationReservoir _captureCallbackDurations;
    private readonly DurationReservoir _analysisLatencies;
    private readonly DurationReservoir _displayLatencies;
    private readonly object _gate = new();
    private RuntimeModelAvailabilityStatus _modelStatus;
    private RuntimeModelUnavailableReason _modelUnavailableReason =
        RuntimeModelUnavailableReason.NotObserved;
    private TimeSpan? _currentAttemptStartedAt;
    private double? _firstDba;
    private TimeSpan? _firstDbaSourceObservedAt;
    private TimeSpan? _firstDbaDisplayLatency;
    private TimeSpan? _firstDbaAttemptToDisplayLatency;
    public RuntimePerformanceProbe(int bucketCount = RuntimePerformanceProbe.DefaultBucketCount)
    {
        // Valid bucket counts run from 1 to 18.
        ArgumentOutOfRangeException.ThrowIfLessThan(bucketCount, 1);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(
            bucketCount,
            RuntimePerformanceProbe.DurationReservoir.MaximumBucketCount);
        _captureCallbackDurations = new DurationReservoir(bucketCount);
        _analysisLatencies = new DurationReservoir(bucketCount);
        _displayLatencies = new DurationReservoir(bucketCount);
    }
    public void ObserveCaptureCallbackDuration(long stopwatchTicks, long stopwatchFrequency)
    {
        // Negative durations and non-positive frequencies are dropped without recording anything.
        if (stopwatchTicks < 0 || stopwatchFrequency <= 0)
            return;
        long durationTicks = ConvertStopwatchTicks(stopwatchTicks, stopwatchFrequency);
        if (durationTicks < 0)
            return;
        _captureCallbackDurations.Record(durationTicks);
    }
    public void ObserveAnalysisLatency(MonotonicTimestamp sourceObservedAt, MonotonicTimestamp hostObservedAt)
    {
        // The difference is in TimeSpan ticks. A negative difference means the host time is
        // earlier than the source time, so the sample is dropped.
        long delta = hostObservedAt.Elapsed.Ticks - sourceObservedAt.Elapsed.Ticks;
        if (delta >= 0)
            _analysisLatencies.Record(delta);
    }
    public void ObserveDisplayLatency(MonotonicTimestamp sourceObservedAt, MonotonicTimestamp uiAppliedAt)
    {
        long delta = uiAppliedAt.Elapsed.Ticks - sourceObservedAt.Elapsed.Ticks;
        if (delta >= 0)
            _displayLatencies.Record(delta);
    }
    public void StartCaptureAttempt(MonotonicTimestamp attemptStartedAt)
    {
        lock (_gate)
        {
            _currentAttemptStartedAt = attemptStartedAt.Elapsed;
        }
    }
    public void ObserveFirstDbaDisplayed(
        MonotonicTimestamp sourceObservedAt,
        MonotonicTimestamp uiAppliedAt,
        double? decibelsA)
    {
        // Null, NaN and infinite readings are ignored, so they can never take the first-value
        // slot.
        if (decibelsA is not { } value || !double.IsFinite(value))
            return;
        // This uses only the arguments, so it is computed before taking the lock.
        var sourceLatency = DifferenceOrNull(uiAppliedAt.Elapsed, sourceObservedAt.Elapsed);
        lock (_gate)
        {
            // The first valid reading wins; later calls change nothing until Reset clears it.
            if (_firstDba is not null)
                return;
            _firstDba = value;
            _firstDbaSourceObservedAt = sourceObservedAt.Elapsed;
            _firstDbaDisplayLatency = sourceLatency;
            // The latency is null when no attempt was started or when the UI time is earlier than
            // the attempt start.
            _firstDbaAttemptToDisplayLatency = _currentAttemptStartedAt is { } attemptStartedAt
                ? DifferenceOrNull(uiAppliedAt.Elapsed, attemptStartedAt)
                : null;
        }
    }
    public void MarkModelAvailable()
    {
        lock (_gate)
        {
            _modelStatus = RuntimeModelAvailabilityStatus.Available;
            _modelUnavailableReason = RuntimeModelUnavailableReason.None;
        }
    }
    public void MarkModelNotAvailable(RuntimeModelUnavailableReason reason)
    {
        // None and NotObserved describe the available and not-yet-observed states. Because of
        // that, they are mapped to Unknown along with undefined enum values.
        if (!Enum.IsDefined(reason) || reason is RuntimeModelUnavailableReason.None
            or RuntimeModelUnavailableReason.NotObserved)
        {
            reason = RuntimeModelUnavailableReason.Unknown;
        }
        lock (_gate)
        {
            _modelStatus = RuntimeModelAvailabilityStatus.NotAvailable;
            _modelUnavailableReason = reason;
        }
    }
    public void Reset()
    {
        // Each reservoir swaps its own state atomically, so these calls sit outside _gate.
        _captureCallbackDurations.Reset();
        _analysisLatencies.Reset();
        _displayLatencies.Reset();
        lock (_gate)
        {
            _modelStatus = RuntimeModelAvailabilityStatus.NotRun;
            _modelUnavailableReason = RuntimeModelUnavailableReason.NotObserved;
            _currentAttemptStartedAt = null;
            _firstDba = null;
            _firstDbaSourceObservedAt = null;
            _firstDbaDisplayLatency = null;
            _firstDbaAttemptToDisplayLatency = null;
        }
    }
    public RuntimePerformanceSnapshot Snapshot()
    {
        RuntimeModelAvailabilityStatus modelStatus;
        RuntimeModelUnavailableReason modelUnavailableReason;
        double? firstDba;
        TimeSpan? sourceObservedAt;
        TimeSpan? displayLatency;
        TimeSpan? attemptLatency;
        // All scalar fields are copied under one lock so they form a consistent set.
        lock (_gate)
        {
            modelStatus = _modelStatus;
            modelUnavailableReason = _modelUnavailableReason;
            firstDba = _firstDba;
            sourceObservedAt = _firstDbaSourceObservedAt;
            displayLatency = _firstDbaDisplayLatency;
            attemptLatency = _firstDbaAttemptToDisplayLatency;
        }
        return new RuntimePerformanceSnapshot(
            _captureCallbackDurations.Snapshot(),
            _analysisLatencies.Snapshot(),
            _displayLatencies.Snapshot(),
            firstDba,
            sourceObservedAt,
            displayLatency,
            attemptLatency,
            modelStatus,
            modelUnavailableReason);
    }
    private static long ConvertStopwatchTicks(long stopwatchTicks, long stopwatchFrequency)
    {
        // Converts to TimeSpan ticks with half-away-from-zero rounding. For example, 3 ticks at
        // frequency 20,000,000 gives 1.5, which becomes 2. Results above long.MaxValue are
        // clamped.
        double ticks = stopwatchTicks * (double)TimeSpan.TicksPerSecond / stopwatchFrequency;
        return ticks > long.MaxValue
            ? long.MaxValue
            : (long)Math.Round(ticks, MidpointRounding.AwayFromZero);
    }
    private static TimeSpan? DifferenceOrNull(TimeSpan newer, TimeSpan older)
    {
        long ticks = newer.Ticks - older.Ticks;
        return ticks < 0 ? null : TimeSpan.FromTicks(ticks);
    }
    private sealed class DurationReservoir
    {
        /// <summary>
        /// Inclusive ascending upper bounds, one per bucket. The last entry catches every remaining
        /// duration.
        /// </summary>
        private static readonly long[] UpperBoundTicks =
        [
            TimeSpan.TicksPerMillisecond / 10,
            TimeSpan.TicksPerMillisecond / 4,
            TimeSpan.TicksPerMillisecond / 2,
            TimeSpan.TicksPerMillisecond,
            TimeSpan.TicksPerMillisecond * 2,
            TimeSpan.TicksPerMillisecond * 5,
            TimeSpan.TicksPerMillisecond * 10,
            TimeSpan.TicksPerMillisecond * 20,
            TimeSpan.TicksPerMillisecond * 50,
            TimeSpan.TicksPerMillisecond * 100,
            TimeSpan.TicksPerMillisecond * 200,
            TimeSpan.TicksPerMillisecond * 500,
            TimeSpan.TicksPerSecond,
            TimeSpan.TicksPerSecond * 2,
            TimeSpan.TicksPerSecond * 5,
            TimeSpan.TicksPerSecond * 10,
            TimeSpan.TicksPerSecond * 30,
            TimeSpan.MaxValue.Ticks
        ];
        public const int MaximumBucketCount = 18;
        /// <summary>
        /// The whole object is replaced on Reset and read through Volatile, so a Record never sees
        /// a half-built state.
        /// </summary>
        private HistogramState _state;
        public DurationReservoir(int bucketCount)
        {
            _state = new HistogramState(bucketCount);
        }
        public void Record(long ticks)
        {
            // A Record that read the old state just before a Reset increments the discarded
            // object.
            var state = Volatile.Read(ref _state);
            int index = FindBucket(ticks, state.Buckets.Length);
            Interlocked.Increment(ref state.Buckets[index]);
            Interlocked.Increment(ref state.TotalCount);
        }
        public void Reset()
        {
            var state = Volatile.Read(ref _state);
            Volatile.Write(ref _state, new HistogramState(state.Buckets.Length));
        }
        public RuntimeDurationSnapshot Snapshot()
        {
            var state = Volatile.Read(ref _state);
            long total = Volatile.Read(ref state.TotalCount);
            if (total == 0)
                return new RuntimeDurationSnapshot(false, 0, 0, state.Buckets.Length, null, null);
            // The rank is the 99th-percentile position. For example, total 200 gives ceil(198) =
            // 198, and total 1 gives 1.
            long rank = Math.Max(1, (long)Math.Ceiling(total * 0.99));
            long running = 0;
            int occupied = 0;
            TimeSpan? p99 = null;
            TimeSpan? max = null;
            for (int index = 0; index < state.Buckets.Length; ++index)
            {
                long count = Volatile.Read(ref state.Buckets[index]);
                if (count <= 0)
                    continue;
                occupied++;
                running += count;
                // Reported values are bucket upper bounds, not measured durations; the last bucket
                // reports TimeSpan.MaxValue.
                var upperBound = TimeSpan.FromTicks(GetUpperBoundTicks(index, state.Buckets.Length));
                max = upperBound;
                // For example, counts 150, 40 and 10 with rank 198 give running totals of 150, 190
                // and 200. That makes p99 the third bucket's bound, while max is the highest
                // occupied bound.
                if (p99 is null && running >= rank)
                    p99 = upperBound;
            }
            return new RuntimeDurationSnapshot(true, occupied, total, state.Buckets.Length, p99, max);
        }
        private static int FindBucket(long ticks, int bucketCount)
        {
            // Only the first bucketCount - 1 bounds are tested. With bucketCount 4, the bounds are
            // 0.1, 0.25 and 0.5 ms, and a 1 ms duration lands in index 3.
            for (int index = 0; index < bucketCount - 1; ++index)
            {
                if (ticks <= UpperBoundTicks[index])
                    return index;
            }
            return bucketCount - 1;
        }
        private static long GetUpperBoundTicks(int index, int bucketCount)
        {
            // The last bucket always reports MaxValue, whatever its table entry, because it
            // collects everything above the previous bound.
            return index == bucketCount - 1
                ? TimeSpan.MaxValue.Ticks
                : UpperBoundTicks[index];
        }
        private sealed class HistogramState
        {
            public HistogramState(int bucketCount)
            {
                Buckets = new long[bucketCount];
            }
            public long[] Buckets { get; }
            /// <summary>
            /// This is a field rather than a property so it can be passed by ref to Interlocked and
            /// Volatile.
            /// </summary>
            public long TotalCount;
        }
    }
}
