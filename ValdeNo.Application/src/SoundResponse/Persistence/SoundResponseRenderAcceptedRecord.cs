/*
 * Carries the data recorded when a render is accepted for an operation, and declares no Validate
 * method.
 */
namespace ValdeNo.Application.SoundResponse.Persistence;

public sealed record SoundResponseRenderAcceptedRecord(
    Guid OperationId,
    int Ordinal,
    string ResolvedOutputEndpoint,
    long EndpointSelectionGeneration,
    string FallbackReason,
    DateTimeOffset AcceptedAtUtc,
    long AcceptedAtMonotonicTicks,
    Guid MonotonicEpochId,
    Guid AuditId,
    string Actor);
