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
    Completed
}
