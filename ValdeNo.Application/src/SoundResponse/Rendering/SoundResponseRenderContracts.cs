/*
 * Describes starting and running a sound response render: a timestamped result record, a handle
 * whose tasks report first submitted data and completion, and a start result pairing a result with
 * an optional handle.
 */
using ValdeNo.Core.Time;

namespace ValdeNo.Application.SoundResponse.Rendering;

public sealed record SoundResponseRenderResult(
    SoundResponseRenderResultKind Kind,
    Guid OperationId,
    string ResolvedEndpointId,
    MonotonicEpochId OccurredAtEpoch,
    MonotonicTimestamp OccurredAtMonotonic,
    DateTimeOffset OccurredAtUtc,
    string Detail,
    Exception? Exception = null)
{
    /// <summary>
    /// Defaults to OperationId unless an object initializer sets it.
    /// </summary>
    public Guid RenderLegId { get; init; } = OperationId;

    public bool IsRenderAccepted => Kind == SoundResponseRenderResultKind.RenderAccepted;
}

public interface ISoundResponseRenderHandle
{
    Guid OperationId { get; }

    /// <summary>
    /// Default interface member; implementers that don't override it report OperationId.
    /// </summary>
    Guid RenderLegId => OperationId;

    Task<SoundResponseRenderResult> FirstDataSubmitted { get; }

    Task<SoundResponseRenderResult> Completion { get; }

    ValueTask StopAsync(CancellationToken cancellationToken = default);
}

public sealed record SoundResponseRenderStartResult(
    SoundResponseRenderResult Result,
    ISoundResponseRenderHandle? Handle);
