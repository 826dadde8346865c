using ValdeNo.Application.SoundResponseAssets;

namespace ValdeNo.Application.SoundResponse.Persistence;

/// <summary>
/// Created is explicitly 0, and the other values follow in order. They are stored, so reordering
/// changes persisted meaning.
/// </summary>
public enum SoundResponsePersistedOperationState
{
    Created = 0,
    Suppressed,
    Enqueued,
    OpeningDevice,
    Rendering,
    StopRequested,
    Completed,
    Failed,
    SemanticUnconfirmed,
    AuditPending,
    RecoveredPhysicalOutputUnknown,

    // A replayed operation whose stored details were removed by privacy cleanup.
    Purged,

    // Names the SQLite store uses for the states above.
    Candidate = Created,
    Prepared = Enqueued,
    PreparedAwaitingDurableEvidence = Enqueued,
    Rejected = Suppressed,
    TerminalReconstructed = RecoveredPhysicalOutputUnknown,
    TimedOut = RecoveredPhysicalOutputUnknown
}

/// <summary>
/// These values are persisted, so new values go at the end.
/// </summary>
public enum SoundResponsePersistedDecision
{
    Suppressed = 0,
    Enqueued,
    Rendered,
    Failed,

    // Name the runtime uses for a decision accepted into the output queue.
    Accepted = Enqueued
}

public enum SoundResponsePersistedMonitoringPolicy
{
    ContinueAndMark = 0,
    PauseNewEvents,
    PauseMonitoring
}

/// <summary>
/// Confidence rises from a request, to the device accepting it, to acoustic verification.
/// </summary>
public enum SoundResponsePersistedBoundaryConfidence
{
    Requested = 0,
    DeviceAccepted,
    AcousticallyVerified
}

public enum SoundResponsePersistedCollisionState
{
    SelfOutputOnly = 0,
    ExternalOverlapPossible,
    Unknown
}

public enum SoundResponseOutputRouteTerminalKind
{
    Completed = 0,
    Failed,
    Stopped
}

/// <summary>
/// Resolves one exact asset revision, so playback uses the version frozen at decision time.
/// </summary>
public interface ISoundResponseAssetRevisionSnapshotProvider
{
    ValueTask<SoundResponseAsset> ResolveAsync(
        Guid assetId,
        int revision,
        CancellationToken cancellationToken = default);
}
