using ValdeNo.Core.SoundResponse;
using ValdeNo.Core.Time;

namespace ValdeNo.Application.SoundResponse.Isolation;

/// <summary>
/// Monotonic output identity distinguishing an old delayed realization of a
/// durable response interval from its current successor.
/// </summary>
public readonly record struct ResponseIsolationOutputId(
    Guid OperationId,
    Guid RootDecisionId,
    Guid IntervalId,
    MonotonicEpochId Epoch,
    long Generation)
{
    /// <summary>
    /// Generation 0 is valid, since only negative generations fail; all three Guids must be
    /// non-empty and the epoch known.
    /// </summary>
    public void Validate()
    {
        if (OperationId == Guid.Empty || RootDecisionId == Guid.Empty
            || IntervalId == Guid.Empty || Epoch.IsUnknown || Generation < 0)
        {
            throw new ArgumentException(
                "An isolation output requires operation, root, durable interval, epoch, and generation identities.");
        }
    }
}

/// <summary>Visible, durable-snapshot-derived runtime monitoring state.</summary>
public sealed record ResponseMonitoringIsolationState(
    MonotonicEpochId Epoch,
    long Generation,
    SoundResponseMonitoringPolicy EffectivePolicy,
    bool IsRuntimeFenced,
    bool IsNewEventAdmissionOpen,
    bool IsLiveClassificationAdmissionOpen,
    bool IsCandidateAdmissionOpen,
    bool IsIncomingInputMarked,
    bool HasUnknownBoundary,
    bool RequiresManualMonitoringResume = false);
