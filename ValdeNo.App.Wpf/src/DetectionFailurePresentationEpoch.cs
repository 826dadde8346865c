/*
 * Keeps an epoch counter used to drop detection failures that are stale. A ticket records the
 * epoch, session and endpoint when a failure starts being presented. IsCurrent later accepts it
 * only if none of the three has changed since. Volatile reads and an interlocked increment let
 * different threads use the counter together.
 */
using ValdeNo.Core.Monitoring;

namespace ValdeNo.App.Wpf;

internal readonly record struct DetectionFailurePresentationTicket(
    long Epoch,
    MonitoringSessionId SessionId,
    string? EndpointIdentity);

internal sealed class DetectionFailurePresentationEpoch
{
    private long _current;

    /// <summary>
    /// A null endpoint is allowed, but a non-null one that is empty or whitespace throws.
    /// </summary>
    public DetectionFailurePresentationTicket Capture(MonitoringSessionId sessionId, string? endpointIdentity = null)
    {
        if (endpointIdentity is not null)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(endpointIdentity);
        }

        return new DetectionFailurePresentationTicket(
            Volatile.Read(ref _current),
            sessionId,
            endpointIdentity);
    }

    /// <summary>只在最终客户端生命周期已经收束后推进，不能作为取消信号使用。</summary>
    public void AdvanceAfterConfirmedStop()
    {
        // The interlocked increment keeps concurrent advances from being lost.
        Interlocked.Increment(ref _current);
    }

    public bool IsCurrent(
        DetectionFailurePresentationTicket ticket,
        MonitoringSessionId? currentSessionId,
        string? endpointIdentity = null)
    {
        // Example: a ticket taken at epoch 3 fails after one advance makes it 4. A null current
        // session never equals the ticket's session. Endpoints match ordinally, and null matches
        // only null.
        return ticket.Epoch == Volatile.Read(ref _current) &&
               currentSessionId == ticket.SessionId &&
               string.Equals(ticket.EndpointIdentity, endpointIdentity, StringComparison.Ordinal);
    }
}
