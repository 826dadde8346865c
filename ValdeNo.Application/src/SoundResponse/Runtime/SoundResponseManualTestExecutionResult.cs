using ValdeNo.Core.SoundResponse;

namespace ValdeNo.Application.SoundResponse.Runtime;

/// <summary>
/// The explicit outcome of a user-invoked SoundResponse test for a selected rule.
/// </summary>
/// <param name="Accepted">Whether a new protected operation was accepted synchronously.</param>
/// <param name="OperationId">Durable correlation identity when an operation was accepted.</param>
/// <param name="State">The immediate state visible to the caller.</param>
/// <param name="SuppressionReason">The precise rejection reason when accepted is false.</param>
/// <param name="ResolvedOutputEndpoint">The user-visible output endpoint for an accepted test.</param>
public sealed record SoundResponseManualTestExecutionResult(
    bool Accepted,
    Guid? OperationId,
    SoundResponseOperationState? State,
    SoundResponseSuppressionReason? SuppressionReason,
    string? ResolvedOutputEndpoint = null);
