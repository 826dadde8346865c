using ValdeNo.App.Wpf.SoundResponse;
using ValdeNo.Core.Devices;
using ValdeNo.Core.Time;
using ValdeNo.Presentation.Models;

namespace ValdeNo.App.Wpf;

/// <summary>
/// One supervised capture lane of the realtime input fleet: it owns one capture route, publishes
/// live snapshots and capture configurations, and admits ordered analysis batches to the runtime.
/// </summary>
internal interface IRealtimeAudioInputLaneHost : IAsyncDisposable
{
    void Start();

    Task RetryCurrentSelectionAsync(CancellationToken cancellationToken = default);

    ValueTask<IAsyncDisposable> FenceRuntimeBatchAdmissionAndDrainAsync(CancellationToken cancellationToken = default);

    Task DrainRuntimeBatchesAsync(CancellationToken cancellationToken = default);

    Task ReplaceCaptureConfigurationAsync(
        MonitoringCaptureConfiguration replacement,
        long expectedAttemptGeneration,
        DeviceChainFingerprint expectedDeviceChainFingerprint,
        CancellationToken cancellationToken = default);

    void LatchDetectionFailure(Exception exception);

    void ResetDetectionFailureAfterStop();

    void ResetRuntimeContinuityAtOrAfter(MonotonicTimestamp boundary);

    void InstallSoundResponseCaptureSink(IRealtimeSoundResponseCaptureSink sink, Action<Exception>? reportFailure = null);

    void RemoveSoundResponseCaptureSink(IRealtimeSoundResponseCaptureSink sink);

    void SetAnalysisDemandSource(IRealtimeAudioAnalysisDemandSource? source);

    ValueTask<ResponseMonitoringCaptureAttempt> RestartForResponseMonitoringAsync(CancellationToken cancellationToken = default);

    void SetLiveClassificationAdmission(bool isOpen);

    void SetLiveMonitoringDisplayRequested(bool isRequested);

    void AdvanceSoundResponseContinuity();
}

/// <summary>
/// Creates the host of one route. The callbacks publish that lane's live snapshots, its capture
/// configurations and its failures.
/// </summary>
internal delegate IRealtimeAudioInputLaneHost RealtimeAudioInputLaneHostFactory(
    string routeIdentity,
    CaptureEndpointSelection route,
    Action<MonitoringSnapshot> applySnapshot,
    Action<CaptureConfigurationPublication> applyConfiguration,
    Action<Exception> reportFailure);
