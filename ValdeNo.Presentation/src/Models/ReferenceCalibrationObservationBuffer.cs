/*
 * Collects consecutive analysed audio windows from one device chain and decides whether their
 * A-weighted level has been steady, continuous and recent enough to offer as a
 * reference-calibration reading. Observe feeds batches in. It empties the held windows when the
 * device changes, audio stops, timing fails, a gap appears or the level spread grows too wide.
 * GetSnapshot and TryGetReadyObservation report the duration-weighted average and map the held
 * span onto UTC and monotonic coverage. Every public method holds one lock and first resets if the
 * device fingerprint differs, so a device switch restarts collection.
 */
using ValdeNo.Application.Calibration;
using ValdeNo.Application.Monitoring;
using ValdeNo.Core.Devices;
using ValdeNo.Core.Ports;
using ValdeNo.Core.Time;
using ValdeNo.Dsp;

namespace ValdeNo.Presentation.Models;

public sealed class ReferenceCalibrationObservationBuffer
{
    /// <summary>
    /// How far behind the clock the newest usable window may end before the batch counts as stale.
    /// It is also the age limit passed to the coverage freshness check.
    /// </summary>
    public static readonly TimeSpan MaximumObservationAge = TimeSpan.FromSeconds(2);
    /// <summary>
    /// The largest allowed difference, in dB, between the loudest and the quietest held window. A
    /// wider spread restarts collection from the newest window.
    /// </summary>
    public const double MaximumStableAWeightedSpreadDecibels = 3;
    /// <summary>
    /// A window that ends more than this far ahead of the clock's monotonic now makes its batch
    /// count as stale.
    /// </summary>
    private static readonly TimeSpan MaximumAcceptedClockLead = TimeSpan.FromMilliseconds(250);

    /// <summary>
    /// Null when the buffer is built without a clock. No clock sample can then be taken, so batches
    /// with audio end in TimingUnavailableOrStale and the state never becomes
    /// ReadyForUserConfirmation.
    /// </summary>
    private readonly IClock? _clock;
    /// <summary>
    /// Guards all mutable fields below. Every public method holds it for its whole body.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Accepted windows, oldest first, each contiguous with the one before it.
    /// </summary>
    private readonly List<ObservedWindow> _windows = [];

    /// <summary>
    /// The device chain the held windows belong to. A different fingerprint in any public call
    /// clears them.
    /// </summary>
    private DeviceChainFingerprint _deviceChainFingerprint;
    /// <summary>
    /// End timestamp of the last accepted window, used to detect gaps. It is null after any clear.
    /// </summary>
    private MonotonicTimestamp? _lastObservedAt;
    /// <summary>
    /// Stored progress. It starts as WaitingForLiveAudio, the enum's first value, and GetSnapshot
    /// may report a lower state than this.
    /// </summary>
    private ReferenceCalibrationObservationState _state;

    public ReferenceCalibrationObservationBuffer()
    {
    }

    public ReferenceCalibrationObservationBuffer(IClock clock)
    {
        _clock = clock ?? throw new ArgumentNullException(nameof(clock));
    }

    /// <summary>
    /// Only registers the device. Held windows are cleared when its fingerprint differs from the
    /// current one.
    /// </summary>
    public void ObserveDevice(AudioDeviceSnapshot device)
    {
        ArgumentNullException.ThrowIfNull(device);

        lock (_gate)
        {
            EnsureDeviceCore(device.Fingerprint);
        }
    }

    /// <summary>
    /// Adds a batch's windows in order. A batch without audio, or with failed timing, empties the
    /// buffer and stops. After each accepted window the state becomes Collecting or Ready,
    /// depending on the held duration.
    /// </summary>
    public void Observe(AudioDeviceSnapshot device, AudioAnalysisBatch batch)
    {
        ArgumentNullException.ThrowIfNull(device);
        ArgumentNullException.ThrowIfNull(batch);

        lock (_gate)
        {
            EnsureDeviceCore(device.Fingerprint);
            if (!batch.HasAudio)
            {
                ClearCore(ReferenceCalibrationObservationState.NotStableOrContinuous);
                return;
            }

            // Earlier windows cannot join this batch's windows, but the batch's own windows may
            // still start a new run, so processing continues.
            if (batch.StartsNewContinuitySegment || batch.UnavailableReading is not null)
            {
                ClearCore(ReferenceCalibrationObservationState.NotStableOrContinuous);
            }

            if (!TryCaptureClockCore(out var clockSample))
            {
                ClearCore(ReferenceCalibrationObservationState.TimingUnavailableOrStale);
                return;
            }

            // Checked once per batch, before any window is added, so a late or future-dated batch
            // leaves nothing behind.
            if (!IsNewestUsableSourceWindowCurrent(device, batch, clockSample))
            {
                ClearCore(ReferenceCalibrationObservationState.TimingUnavailableOrStale);
                return;
            }

            foreach (var window in batch.Windows)
            {
                // An unusable window breaks continuity, and later windows in the same batch start
                // a fresh run.
                if (!IsUsableWindow(device, window, out var aWeightedDbfs))
                {
                    ClearCore(ReferenceCalibrationObservationState.NotStableOrContinuous);
                    continue;
                }

                var observedAt = window.Reading.ObservedAt;
                // Windows are stamped at their end, so a contiguous successor ends exactly one
                // duration later. With a 0.1 s window, ends at 1.0 s and then 1.1 s pass, while an
                // end at 1.2 s clears first. The new window is still added after a clear.
                if (_lastObservedAt is { } lastObservedAt &&
                    observedAt.Elapsed - lastObservedAt.Elapsed != window.Duration)
                {
                    ClearCore(ReferenceCalibrationObservationState.NotStableOrContinuous);
                }

                _windows.Add(new ObservedWindow(observedAt, window.Duration, aWeightedDbfs));
                _lastObservedAt = observedAt;
                TrimToMaximumWindowCore();

                // For example, held levels of -40, -41.5 and -43.2 dBFS give a spread of 3.2 dB,
                // so only the -43.2 window is kept and collection restarts from it.
                if (CalculateSpreadCore() > MaximumStableAWeightedSpreadDecibels)
                {
                    var newest = _windows[^1];
                    _windows.Clear();
                    _windows.Add(newest);
                    _lastObservedAt = newest.ObservedAt;
                    _state = ReferenceCalibrationObservationState.NotStableOrContinuous;
                    continue;
                }

                // Ready only once the held windows add up to at least the minimum averaging
                // window. GetSnapshot checks this again, together with timing.
                _state = CalculateDurationCore() >= ReferenceCalibrationInputValidator.MinimumAveragingWindow
                    ? ReferenceCalibrationObservationState.ReadyForUserConfirmation
                    : ReferenceCalibrationObservationState.CollectingStableWindow;
            }
        }
    }

    /// <summary>
    /// Resets first if the device differs, so a snapshot for another device reports
    /// WaitingForLiveAudio with no data.
    /// </summary>
    public ReferenceCalibrationObservationSnapshot GetSnapshot(AudioDeviceSnapshot device)
    {
        ArgumentNullException.ThrowIfNull(device);

        lock (_gate)
        {
            EnsureDeviceCore(device.Fingerprint);
            return CreateSnapshotCore(device.Fingerprint);
        }
    }

    /// <summary>
    /// Succeeds only when the snapshot is ready and has both an average and coverage. Otherwise
    /// observation is null.
    /// </summary>
    public bool TryGetReadyObservation(
        AudioDeviceSnapshot device,
        out ReferenceCalibrationLiveObservation? observation)
    {
        ArgumentNullException.ThrowIfNull(device);

        lock (_gate)
        {
            EnsureDeviceCore(device.Fingerprint);
            var snapshot = CreateSnapshotCore(device.Fingerprint);
            if (!snapshot.IsReady ||
                snapshot.ObservedAWeightedDbfs is not { } aWeightedDbfs ||
                snapshot.Coverage is not { } coverage)
            {
                observation = null;
                return false;
            }

            observation = new ReferenceCalibrationLiveObservation(
                device.Fingerprint,
                aWeightedDbfs,
                snapshot.AveragingWindow,
                coverage);
            return true;
        }
    }

    /// <summary>
    /// Switching fingerprints clears the windows and sets WaitingForLiveAudio. The same fingerprint
    /// leaves everything as it is.
    /// </summary>
    private void EnsureDeviceCore(in DeviceChainFingerprint fingerprint)
    {
        if (_deviceChainFingerprint == fingerprint)
        {
            return;
        }

        _deviceChainFingerprint = fingerprint;
        ClearCore(ReferenceCalibrationObservationState.WaitingForLiveAudio);
    }

    /// <summary>
    /// Resetting _lastObservedAt too means the next window is accepted without a gap check.
    /// </summary>
    private void ClearCore(ReferenceCalibrationObservationState state)
    {
        _windows.Clear();
        _lastObservedAt = null;
        _state = state;
    }

    /// <summary>
    /// Takes the last usable window in the batch and requires its end to lie between 2 s behind and
    /// 250 ms ahead of the clock's monotonic now. With the clock at 10.0 s, an end at 10.3 s leads
    /// by 0.3 s and fails. An end at 7.5 s lags by 2.5 s and also fails.
    /// </summary>
    private static bool IsNewestUsableSourceWindowCurrent(
        AudioDeviceSnapshot device,
        AudioAnalysisBatch batch,
        ClockSample clockSample)
    {
        ArgumentNullException.ThrowIfNull(device);
        ArgumentNullException.ThrowIfNull(batch);

        AnalyzedLevelWindow? newestWindow = null;
        foreach (var window in batch.Windows)
        {
            if (IsUsableWindow(device, window, out _))
            {
                newestWindow = window;
            }
        }

        // With no usable window there is nothing to time. The per-window loop then clears on each
        // window.
        if (newestWindow is null)
        {
            return true;
        }

        var windowElapsed = newestWindow.Reading.ObservedAt.Elapsed;
        var clockElapsed = clockSample.MonotonicNow.Elapsed;
        var lead = windowElapsed - clockElapsed;
        if (lead > MaximumAcceptedClockLead)
        {
            return false;
        }

        return lead >= -MaximumObservationAge;
    }

    /// <summary>
    /// Fails when there is no clock, when its monotonic epoch is unknown, or when UtcNow has a
    /// non-zero offset. This keeps the later UTC arithmetic on true UTC values.
    /// </summary>
    private bool TryCaptureClockCore(out ClockSample sample)
    {
        if (_clock is null)
        {
            sample = default;
            return false;
        }

        var monotonicEpoch = _clock.MonotonicEpoch;
        if (monotonicEpoch.IsUnknown)
        {
            sample = default;
            return false;
        }

        var utcNow = _clock.UtcNow;
        var monotonicNow = _clock.MonotonicNow;
        if (utcNow.Offset != TimeSpan.Zero)
        {
            sample = default;
            return false;
        }

        sample = new ClockSample(utcNow, monotonicNow, monotonicEpoch);
        return true;
    }

    /// <summary>
    /// A window counts only if its reading is available, comes from this device chain, has a finite
    /// A-weighted level, has a positive duration and has Ok health. The level is returned through
    /// aWeightedDbfs.
    /// </summary>
    private static bool IsUsableWindow(
        AudioDeviceSnapshot device,
        AnalyzedLevelWindow window,
        out double aWeightedDbfs)
    {
        aWeightedDbfs = 0;
        if (!window.Reading.IsAvailable ||
            window.Reading.DeviceChainFingerprint != device.Fingerprint ||
            window.AWeightedDbfs is not { } value ||
            !double.IsFinite(value) ||
            window.Duration <= TimeSpan.Zero ||
            window.Health != AudioHealth.Ok)
        {
            return false;
        }

        aWeightedDbfs = value;
        return true;
    }

    /// <summary>
    /// Drops the oldest windows while the held total exceeds the maximum averaging window, but
    /// always keeps at least one.
    /// </summary>
    private void TrimToMaximumWindowCore()
    {
        while (_windows.Count > 1 &&
               CalculateDurationCore() > ReferenceCalibrationInputValidator.MaximumAveragingWindow)
        {
            _windows.RemoveAt(0);
        }
    }

    private TimeSpan CalculateDurationCore()
    {
        var ticks = 0L;
        foreach (var window in _windows)
        {
            // checked makes an overflowing total throw OverflowException instead of wrapping.
            ticks = checked(ticks + window.Duration.Ticks);
        }

        return TimeSpan.FromTicks(ticks);
    }

    /// <summary>
    /// Duration-weighted mean. For example, -40 dBFS over 100 ms and -43 dBFS over 200 ms give
    /// (-4000 - 8600) / 300 = -42 dBFS. The result is NaN when no duration is held.
    /// </summary>
    private double CalculateAverageCore()
    {
        var weightedLevelTicks = 0d;
        var durationTicks = 0L;
        foreach (var window in _windows)
        {
            weightedLevelTicks += window.AWeightedDbfs * window.Duration.Ticks;
            durationTicks = checked(durationTicks + window.Duration.Ticks);
        }

        return durationTicks == 0
            ? double.NaN
            : weightedLevelTicks / durationTicks;
    }

    private double CalculateSpreadCore()
    {
        if (_windows.Count == 0)
        {
            return 0;
        }

        var minimum = _windows.Min(static item => item.AWeightedDbfs);
        var maximum = _windows.Max(static item => item.AWeightedDbfs);
        return maximum - minimum;
    }

    /// <summary>
    /// The span ends at the newest window's end, or at the clock's now if that window lies ahead of
    /// it, and starts at that end minus the summed durations. The UTC end is UtcNow shifted by the
    /// end's distance from monotonic now. With now at 100.0 s, an end at 99.8 s and 5 s held,
    /// coverage runs from 94.8 s to 99.8 s and ends 0.2 s before UtcNow. A negative start or an
    /// out-of-range value yields null.
    /// </summary>
    private ReferenceCalibrationObservationCoverage? CreateCoverageCore(ClockSample clockSample)
    {
        if (_windows.Count == 0)
        {
            return null;
        }

        var oldest = _windows[0];
        var newest = _windows[^1];
        TimeSpan firstElapsed;
        try
        {
            firstElapsed = oldest.ObservedAt.Elapsed - oldest.Duration;
        }
        catch (OverflowException)
        {
            return null;
        }

        if (firstElapsed < TimeSpan.Zero || newest.ObservedAt.Elapsed < firstElapsed)
        {
            return null;
        }

        var coveredEnd = newest.ObservedAt <= clockSample.MonotonicNow
            ? newest.ObservedAt.Elapsed
            : clockSample.MonotonicNow.Elapsed;
        var enclosedDuration = CalculateDurationCore();
        TimeSpan firstStart;
        try
        {
            firstStart = coveredEnd - enclosedDuration;
        }
        catch (OverflowException)
        {
            return null;
        }

        if (firstStart < TimeSpan.Zero)
        {
            return null;
        }

        var firstOffset = new MonotonicTimestamp(firstStart);
        var coveredEndOffset = new MonotonicTimestamp(coveredEnd);
        try
        {
            var coveredEndAt = clockSample.UtcNow.Add(coveredEndOffset.Elapsed - clockSample.MonotonicNow.Elapsed);
            return new ReferenceCalibrationObservationCoverage(
                coveredEndAt - (coveredEndOffset.Elapsed - firstOffset.Elapsed),
                coveredEndAt,
                firstOffset,
                coveredEndOffset,
                clockSample.MonotonicEpoch);
        }
        catch (ArgumentOutOfRangeException)
        {
            return null;
        }
    }

    /// <summary>
    /// Re-derives the state from the held data and the current clock, so a stored Ready state is
    /// reported only if the duration is still long enough and the coverage is current now.
    /// </summary>
    private ReferenceCalibrationObservationSnapshot CreateSnapshotCore(in DeviceChainFingerprint fingerprint)
    {
        var average = _windows.Count == 0 ? (double?)null : CalculateAverageCore();
        var spread = _windows.Count == 0 ? (double?)null : CalculateSpreadCore();
        var duration = CalculateDurationCore();
        var state = _state;
        // Without a clock sample, held windows are reported as TimingUnavailableOrStale with no
        // coverage. An empty buffer keeps its stored state.
        if (!TryCaptureClockCore(out var clockSample))
        {
            if (_windows.Count > 0)
            {
                state = ReferenceCalibrationObservationState.TimingUnavailableOrStale;
            }

            return new ReferenceCalibrationObservationSnapshot(
                fingerprint,
                state,
                average,
                duration,
                spread,
                null);
        }

        var coverage = CreateCoverageCore(clockSample);

        if (state == ReferenceCalibrationObservationState.ReadyForUserConfirmation &&
            (average is null || duration < ReferenceCalibrationInputValidator.MinimumAveragingWindow))
        {
            state = ReferenceCalibrationObservationState.CollectingStableWindow;
        }

        // Freshness is judged by coverage.IsCurrentAt against this clock sample, with the minimum
        // averaging window and MaximumObservationAge as limits. A failure also removes the
        // coverage from the snapshot.
        if (state == ReferenceCalibrationObservationState.ReadyForUserConfirmation &&
            (coverage is null ||
             !coverage.IsCurrentAt(
                 clockSample.UtcNow,
                 clockSample.MonotonicNow,
                 clockSample.MonotonicEpoch,
                 ReferenceCalibrationInputValidator.MinimumAveragingWindow,
                 MaximumObservationAge)))
        {
            state = ReferenceCalibrationObservationState.TimingUnavailableOrStale;
            coverage = null;
        }

        return new ReferenceCalibrationObservationSnapshot(
            fingerprint,
            state,
            average,
            duration,
            spread,
            coverage);
    }

    /// <summary>
    /// One clock reading, reused throughout a call so that every check compares against the same
    /// instant.
    /// </summary>
    private readonly record struct ClockSample(
        DateTimeOffset UtcNow,
        MonotonicTimestamp MonotonicNow,
        MonotonicEpochId MonotonicEpoch);

    /// <summary>
    /// ObservedAt marks the window's end, which is how the gap and coverage checks treat it.
    /// </summary>
    private sealed record ObservedWindow(
        MonotonicTimestamp ObservedAt,
        TimeSpan Duration,
        double AWeightedDbfs);
}
