/*
 * Declares two contracts: one advances response continuity and opens or closes live classification
 * admission; the other fences and drains the runtime, returning an IAsyncDisposable handle for the
 * caller to dispose.
 */
using ValdeNo.Adapters.Evidence;
using ValdeNo.Adapters.Sqlite;
using ValdeNo.Adapters.Wasapi;
using ValdeNo.Application.SoundResponse.Isolation;

namespace ValdeNo.App.Wpf.SoundResponse;

public interface IResponseMonitoringLiveClassificationAdmission
{
    ValueTask AdvanceResponseContinuityAsync(
        CancellationToken cancellationToken = default);

    ValueTask SetLiveClassificationAdmissionAsync(
        bool isOpen,
        CancellationToken cancellationToken = default);
}

public interface IResponseMonitoringRuntimeFence
{
    ValueTask<IAsyncDisposable> FenceAndDrainAsync(
        CancellationToken cancellationToken = default);
}
