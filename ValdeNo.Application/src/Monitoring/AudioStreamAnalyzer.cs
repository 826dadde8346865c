/*
 * Wraps a streaming level analyzer bound to one frozen device snapshot and turns each input signal
 * into an AudioAnalysisBatch. Process rejects blocks whose format differs from the snapshot. It
 * finds gaps by comparing each block's start with the previous block's end. On a gap or missing
 * audio, ResetContinuity clears both DSP and timeline state. Blocks are retimed from a running
 * frame count measured from the segment's first block, and window times are chained by adding each
 * window's duration. Calibration and the measurement profile are fixed at construction, so a
 * calibration change needs a new instance.
 */
using System.Collections.Immutable;
using ValdeNo.Core.Audio;
using ValdeNo.Core.Devices;
using ValdeNo.Core.Levels;
using ValdeNo.Core.Ports;
using ValdeNo.Core.Time;
using ValdeNo.Dsp;
using CalibrationMode = ValdeNo.Dsp.CalibrationMode;
using CalibrationStatus = ValdeNo.Core.Calibration.CalibrationStatus;

namespace ValdeNo.Application.Monitoring;

/// <summary>保持同一输入设备上 DSP 连续状态的帧驱动分析器。</summary>
public sealed class AudioStreamAnalyzer
{
    private readonly AudioDeviceSnapshot _device;
    private readonly Core.Calibration.CalibrationState _calibration;
    private readonly MeasurementProfile _profile;
    private readonly StreamingLevelAnalyzer _analyzer;
    /// <summary>
    /// Previous block's EndedAt; null until the first block or after a reset, so the first block of
    /// a segment never counts as a gap.
    /// </summary>
    private MonotonicTimestamp? _expectedBlockStart;
    /// <summary>
    /// Start of the next window, carried across Process calls because the analyzer can emit windows
    /// whose samples span several blocks.
    /// </summary>
    private MonotonicTimestamp? _nextWindowStart;
    /// <summary>
    /// Time of the segment's first block; together with the frame counter below it anchors every
    /// retimed block of the segment.
    /// </summary>
    private MonotonicTimestamp? _continuityFrameOrigin;
    private long _processedFramesInContinuity;
    /// <summary>
    /// Accumulated duration of consecutive silent windows; zeroed by a valid reading, by a
    /// non-silent window or by a reset.
    /// </summary>
    private TimeSpan _consecutiveDigitalSilence;

    public AudioStreamAnalyzer(
        AudioDeviceSnapshot device,
        Core.Calibration.CalibrationState calibration,
        double uncalibratedEstimateOffsetDb)
    {
        ArgumentNullException.ThrowIfNull(device);
        ArgumentNullException.ThrowIfNull(calibration);
        if (!double.IsFinite(uncalibratedEstimateOffsetDb))
            throw new ArgumentOutOfRangeException(nameof(uncalibratedEstimateOffsetDb));

        _device = device;
        // The calibration is observed against this device before the profile is built, so the
        // profile uses that observed state rather than the caller's.
        _calibration = Core.Calibration.CalibrationStateMachine.ObserveDevice(calibration, device);
        _profile = CreateProfile(_calibration, uncalibratedEstimateOffsetDb);
        // The analyzer is configured once from the snapshot's format, which is why Process throws
        // on blocks in any other format.
        _analyzer = new StreamingLevelAnalyzer(ToPcmFormat(device.Format), _profile);
    }

    public AudioDeviceSnapshot Device => _device;

    public Core.Calibration.CalibrationState Calibration => _calibration;

    /// <summary>处理输入信号；不完整时发布不可用窗口并记录连续性断裂。</summary>
    public AudioAnalysisBatch Process(AudioInputSignal signal)
    {
        ArgumentNullException.ThrowIfNull(signal);
        if (!signal.HasAudio)
        {
            // Missing audio drops all continuity state, so the next block opens a new segment
            // anchored at its own start time.
            ResetContinuity();
            return new AudioAnalysisBatch(
                null,
                ImmutableArray<AnalyzedLevelWindow>.Empty,
                LevelReading.Unavailable(signal.ObservedAt, _calibration, signal.UnavailableReason!.Value),
                StartsNewContinuitySegment: true);
        }

        var sourceBlock = signal.Block!;
        if (sourceBlock.Format != _device.Format)
            throw new InvalidOperationException("The input block format does not match the frozen device snapshot.");

        // A gap needs an earlier block: for example, if the previous block ended at T and this one
        // starts at T+10 ms, state is reset and the batch carries a DroppedFrames reading.
        var restartedContinuity = _expectedBlockStart is { } expectedStart &&
            expectedStart != sourceBlock.StartedAt;
        if (restartedContinuity) ResetContinuity();

        // Keeps the existing origin within a segment and takes this block's start only after a
        // reset.
        var continuityOrigin = _continuityFrameOrigin ??= sourceBlock.StartedAt;
        var startFrame = _processedFramesInContinuity;
        // Checked arithmetic throws rather than letting a very long segment's frame count wrap
        // negative.
        var endFrame = checked(startFrame + sourceBlock.FrameCount);
        // The block's start and end are derived from cumulative frame offsets at the sample rate.
        // Timestamps then follow the sample count rather than the block's own reported times.
        var block = sourceBlock.WithTimeline(
            AudioFrameTimeline.AtFrameOffset(continuityOrigin, startFrame, sourceBlock.Format.SampleRate),
            AudioFrameTimeline.AtFrameOffset(continuityOrigin, endFrame, sourceBlock.Format.SampleRate));

        // Only the first block of a segment seeds the window chain; later blocks continue from the
        // previous window's end.
        _nextWindowStart ??= block.StartedAt;
        // A block can yield zero, one or several windows, depending on how many complete windows
        // the buffered samples fill.
        var windows = _analyzer.Process(block.Samples.Span);
        var analyzed = ImmutableArray.CreateBuilder<AnalyzedLevelWindow>(windows.Count);
        foreach (var window in windows)
        {
            var start = _nextWindowStart.Value;
            var end = start.Add(window.Duration);
            _nextWindowStart = end;
            // Each window is stamped with its end time, the moment its last sample is covered.
            analyzed.Add(CreateAnalyzedWindow(window, end));
        }

        // State advances only after the analyzer returns, so an exception leaves the previous
        // expectations in place.
        _processedFramesInContinuity = endFrame;
        _expectedBlockStart = sourceBlock.EndedAt;
        // On a gap, the batch carries both the new block's windows and a DroppedFrames reading
        // stamped at the retimed block start.
        var unavailableReading = restartedContinuity
            ? LevelReading.Unavailable(
                block.StartedAt,
                _calibration,
                InputUnavailableReason.DroppedFrames)
            : null;
        return new AudioAnalysisBatch(
            block,
            analyzed.MoveToImmutable(),
            unavailableReading,
            StartsNewContinuitySegment: restartedContinuity);
    }

    /// <summary>重置 DSP 与连续性状态；跨线程协调由拥有本对象的监控主循环保证。</summary>
    public void ResetContinuity()
    {
        // The DSP state is cleared too, so no window mixes samples from both sides of a gap.
        _analyzer.Reset();
        _expectedBlockStart = null;
        _nextWindowStart = null;
        _continuityFrameOrigin = null;
        _processedFramesInContinuity = 0;
        _consecutiveDigitalSilence = TimeSpan.Zero;
    }

    private AnalyzedLevelWindow CreateAnalyzedWindow(LevelWindow window, MonotonicTimestamp observedAt)
    {
        // A reading counts as valid only when the measurement says so and an unweighted dBFS
        // exists; otherwise the window falls through to StreamFault.
        if (window.Measurement.HasValidReading && window.Unweighted.Dbfs is { } unweightedDbfs)
        {
            _consecutiveDigitalSilence = TimeSpan.Zero;
            // The A-weighted peak dBFS passed through the same profile gives the peak dBA, stored
            // alongside the measured center dBA.
            var measurement = MeasurementEstimate.FromAWeightedDbfs(window.AWeighted.PeakDbfs, _profile);
            return new AnalyzedLevelWindow(
                LevelReading.Available(
                    observedAt,
                    _device,
                    _calibration,
                    unweightedDbfs,
                    window.Measurement.CenterDba!.Value),
                window.Duration,
                window.Unweighted.PeakDbfs,
                window.AWeighted.Dbfs,
                measurement.CenterDba,
                window.Health,
                false);
        }

        // Every invalid window is reported as StreamFault. The last flag is true only for silent
        // windows while the silence run is still shorter than the quality monitor's default
        // assessment duration.
        var digitalSilence = window.Health.HasFlag(AudioHealth.Silent);
        if (digitalSilence)
            _consecutiveDigitalSilence += window.Duration;
        else
            _consecutiveDigitalSilence = TimeSpan.Zero;
        var reason = InputUnavailableReason.StreamFault;
        return new AnalyzedLevelWindow(
            LevelReading.Unavailable(observedAt, _calibration, reason),
            window.Duration,
            window.Unweighted.PeakDbfs,
            window.AWeighted.Dbfs,
            AWeightedPeakDba: null,
            window.Health,
            digitalSilence && _consecutiveDigitalSilence < InputQualityMonitor.DefaultAssessmentDuration);
    }

    private static MeasurementProfile CreateProfile(
        Core.Calibration.CalibrationState calibration,
        double estimateOffset)
    {
        var record = calibration.Record;
        // Without a calibration record, the caller's uncalibrated offset is used.
        if (record is null) return MeasurementProfile.Uncalibrated(estimateOffset);
        // Only Automatic and Reference records map to a mode; any other status throws, which
        // surfaces from the constructor.
        var mode = record.Status switch
        {
            CalibrationStatus.Automatic => CalibrationMode.DeviceAutomatic,
            CalibrationStatus.Reference => CalibrationMode.Reference,
            _ => throw new InvalidOperationException("Unsupported calibrated state.")
        };
        return new MeasurementProfile(record.OffsetDecibels, mode);
    }

    private static PcmFormat ToPcmFormat(AudioFormat format)
    {
        // Any sample format other than 32-bit IEEE float is treated as linear PCM; bit depth is
        // bytes times eight, so 2 bytes gives 16 bits.
        var encoding = format.SampleFormat == AudioSampleFormat.Float32Ieee
            ? PcmSampleEncoding.IeeeFloat32
            : PcmSampleEncoding.LinearPcm;
        return new PcmFormat(
            format.SampleRate,
            format.Channels,
            format.BytesPerSample * 8,
            encoding);
    }
}
