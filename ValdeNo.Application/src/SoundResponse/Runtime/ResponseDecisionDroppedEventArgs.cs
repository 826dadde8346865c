using System;

namespace ValdeNo.Application.SoundResponse.Runtime;

/// <summary>
/// Immutable loss and latest queue-pressure state exposed by the active runtime.
/// </summary>
/// <param name="Sequence">Monotonically increasing internal snapshot version.</param>
/// <param name="TotalCount">Total discarded events across both runtime layers.</param>
/// <param name="CandidateIngressQueueFullCount">Discarded events in unmanaged ingress/producer space.</param>
/// <param name="RuntimeQueueFullCount">Discarded events in the bounded managed queue.</param>
/// <param name="RecentLayer">Latest observed pressure layer, or null before any pressure/drop.</param>
/// <param name="RecentReason">Latest observed drop reason, or null before a drop.</param>
public sealed record ResponseDecisionDroppedSnapshot(
    long Sequence,
    long TotalCount,
    long CandidateIngressQueueFullCount,
    long RuntimeQueueFullCount,
    ResponseDecisionDropLayer? RecentLayer,
    ResponseDecisionDropReason? RecentReason)
{
    /// <summary>
    /// Neutral state for an inactive runtime generation.
    /// </summary>
    public static ResponseDecisionDroppedSnapshot Empty { get; } = new(
        Sequence: 0,
        TotalCount: 0,
        CandidateIngressQueueFullCount: 0,
        RuntimeQueueFullCount: 0,
        RecentLayer: null,
        RecentReason: null);
}

/// <summary>
/// Event payload for atomic SoundResponseRuntime loss and pressure snapshots.
/// </summary>
public sealed class ResponseDecisionDroppedEventArgs : EventArgs
{
    /// <summary>
    /// Creates an immutable runtime-state payload.
    /// </summary>
    public ResponseDecisionDroppedEventArgs(ResponseDecisionDroppedSnapshot snapshot)
    {
        // Rejecting null here lets subscribers read Snapshot without a null check; a runtime with
        // nothing to report should pass ResponseDecisionDroppedSnapshot.Empty instead.
        Snapshot = snapshot ?? throw new ArgumentNullException(nameof(snapshot));
    }

    /// <summary>
    /// Atomic current loss and pressure observations.
    /// </summary>
    public ResponseDecisionDroppedSnapshot Snapshot { get; }
}
