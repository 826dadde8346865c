using ValdeNo.Core.SoundResponse;

namespace ValdeNo.Application.SoundResponse.Runtime;

/// <summary>
/// A compact sanitized bookmark/status record for a rule action. Endpoint and asset identities are
/// visible, user-owned identifiers; raw process/session/file/device/header/tag tokens and credentials
/// are intentionally unavailable from this model.
/// </summary>
public sealed record SoundResponseRuntimeOperationStatus(
    Guid OperationId,
    Guid RuleId,
    int RuleRevision,
    string RuleName,
    string AssetIdentity,
    string RequestedEndpointIdentity,
    string ResolvedEndpointIdentity,
    SoundResponseOperationState State,
    DateTimeOffset DecidedAtUtc,
    TimeSpan Elapsed,
    SoundResponseSuppressionReason? SuppressionReason,
    bool IsSystemOutputAffectingMonitoring,
    // The SoundResponse disposition is a test-only evaluation: it must not pose as operation history,
    // last-result, or as a monitoring/system-output event.
    bool IsDraftPreview = false);
