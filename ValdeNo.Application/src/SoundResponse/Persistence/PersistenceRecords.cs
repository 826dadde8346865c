namespace ValdeNo.Application.SoundResponse.Persistence;

/// <summary>Immutable normalized output route history row for one render leg.</summary>
public sealed record SoundResponseOutputRouteHistoryRecord(
    Guid OperationId,
    Guid RenderLegId,
    int Ordinal,
    string RequestedOutputEndpoint,
    string ResolvedOutputEndpoint,
    string ResolvedEndpointConfigurationFingerprint,
    DateTimeOffset? AcceptedAtUtc,
    SoundResponseOutputRouteTerminalKind? TerminalKind,
    DateTimeOffset? TerminalAtUtc,
    string TerminalDetail);

/// <summary>Immutable terminal row used for near-simultaneous tie-breaking and audit.</summary>
public sealed record SoundResponseTerminalRecord(
    Guid OperationId,
    int Ordinal,
    DateTimeOffset OccurredAtUtc,
    long OccurredAtMonotonicTicks,
    Guid MonotonicEpochId,
    int StopReason,
    string Detail,
    Guid AuditId,
    string Actor);

/// <summary>Immutable closure row for one contamination interval.</summary>
public sealed record SoundResponseContaminationClosureRecord(
    Guid IntervalId,
    DateTimeOffset EndedAtUtc,
    long EndedAtMonotonicTicks,
    Guid MonotonicEpochId,
    SoundResponsePersistedBoundaryConfidence BoundaryConfidence,
    SoundResponsePersistedCollisionState CollisionState,
    string Actor = "runtime");

/// <summary>Immutable reverse link from a recognition event to a contamination interval.</summary>
public sealed record SoundResponseContaminationEventLink(
    Guid IntervalId,
    string EventId,
    DateTimeOffset LinkedAtUtc);
