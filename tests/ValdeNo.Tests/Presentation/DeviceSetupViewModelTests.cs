/*
 * Drives the device setup part of MonitoringViewModel through its automatic self-check, passing
 * elapsed times explicitly instead of reading a clock. One test completes the check from a stream
 * of live level snapshots, and the other lets the check run out its time with no data, which
 * produces a different completion text.
 */
using ValdeNo.Core.Audio;
using ValdeNo.Core.Devices;
using ValdeNo.Presentation.Models;
using ValdeNo.Presentation.ViewModels;

namespace ValdeNo.Tests.Presentation;

public sealed class DeviceSetupViewModelTests
{
    [Fact]
    public void Self_check_starts_when_the_device_opens_while_idle_and_completes_from_live_snapshots()
    {
        // The window opens the device while idle: no high-noise record session is open.
        var viewModel = new MonitoringViewModel();
        var setup = viewModel.DeviceSetup;
        Assert.Equal(MonitoringRunState.Ready, viewModel.RunState);
        // The self-check needs an active device, so one is applied before it is started.
        setup.ApplyActiveDevice(Device());

        // BeginAutomaticSelfCheck returns true when the check actually starts. The 100 s passed
        // here is the start time that later times are measured from.
        Assert.True(setup.BeginAutomaticSelfCheck(TimeSpan.FromSeconds(100)));
        // Eleven snapshots one second apart cover 100 to 110 s. That reaches the same 10 s mark at
        // which the snapshot-free check in the next test completes.
        for (var second = 100; second <= 110; second++)
        {
            setup.ObserveLiveSnapshot(LiveSnapshot(), TimeSpan.FromSeconds(second));
        }

        Assert.Equal(DeviceSelfCheckState.Completed, setup.SelfCheckState);
        Assert.Equal("自检完成：良好", setup.SelfCheckStatusText);
    }

    [Fact]
    public void Self_check_without_any_snapshot_ends_when_its_duration_has_passed()
    {
        var setup = new MonitoringViewModel().DeviceSetup;
        setup.ApplyActiveDevice(Device());
        Assert.True(setup.BeginAutomaticSelfCheck(TimeSpan.FromSeconds(100)));

        // Five seconds after the start the check is still Running. At ten seconds it is due and
        // moves to Completed.
        setup.CompleteSelfCheckIfDue(TimeSpan.FromSeconds(105));
        Assert.Equal(DeviceSelfCheckState.Running, setup.SelfCheckState);
        setup.CompleteSelfCheckIfDue(TimeSpan.FromSeconds(110));

        Assert.Equal(DeviceSelfCheckState.Completed, setup.SelfCheckState);
        Assert.Equal("自检完成：未收到任何声级数据。", setup.SelfCheckStatusText);
    }

    /// <summary>
    /// The snapshot is uncalibrated, in the Ready state, and carries the level values 55 and 72.
    /// </summary>
    private static MonitoringSnapshot LiveSnapshot() => new(
        "Microphone",
        AudioInputState.Available,
        CalibrationDisplayState.Uncalibrated,
        MonitoringRunState.Ready,
        55d,
        72d,
        string.Empty,
        null,
        false,
        TimeSpan.Zero);

    private static AudioDeviceSnapshot Device() => new(
        "endpoint-1",
        null,
        null,
        "Microphone",
        AudioDeviceKind.Unknown,
        new AudioFormat(48_000, 1, AudioSampleFormat.Pcm16),
        null,
        BluetoothAudioMode.NotApplicable,
        DeviceProcessingState.Unknown,
        RawCaptureState.Unknown,
        new DateTimeOffset(2025, 1, 1, 0, 0, 0, TimeSpan.Zero));
}
