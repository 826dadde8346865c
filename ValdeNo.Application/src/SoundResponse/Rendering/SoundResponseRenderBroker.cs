namespace ValdeNo.Application.SoundResponse.Rendering;

/// <summary>
/// A start can be rejected as stale, a duplicate or expired without playing anything.
/// </summary>
public interface ISoundResponseRenderBroker : IAsyncDisposable
{
    ValueTask<SoundResponseRenderStartResult> StartAsync(
        SoundResponseRenderRequest request,
        CancellationToken cancellationToken = default);

    ValueTask StopAllAsync(CancellationToken cancellationToken = default);
}

/// <summary>
/// Every Rejected kind means rendering never started, while Failed and Stopped come after a start.
/// </summary>
public enum SoundResponseRenderResultKind
{
    Enqueued,
    RenderAccepted,
    RejectedStaleGeneration,
    RejectedDuplicateOperation,
    RejectedExpired,
    RejectedEndpointUnavailable,
    RejectedInvalidSource,
    Failed,
    Stopped,
    Completed,

    // Names the Wasapi render broker uses for the kinds above.
    Superseded = RejectedStaleGeneration,
    Duplicate = RejectedDuplicateOperation,
    FailedToOpen = RejectedEndpointUnavailable,
    InternalFault = RejectedInvalidSource,
    RouteChanged = Failed,

    // Name the runtime uses for a start that awaits its first submitted data.
    Started = Enqueued
}
