/*
 * Builds the audit entry for a finished noise event, timed by the event's end and tagged with its
 * session's monotonic epoch.
 */
using ValdeNo.Core.Monitoring;
using ValdeNo.Core.Ports;
using ValdeNo.Core.Time;

namespace ValdeNo.Application.Events;

internal static class EventRecordedAuditFactory
{
    internal const string DefaultActor = "event-persistence";
    private const string EventSubjectType = "noise-event";

    internal static async ValueTask<AuditEntry> CreateAsync(
        IMonitoringRepository repository,
        NoiseEvent terminalEvent)
    {
        ArgumentNullException.ThrowIfNull(repository);
        ArgumentNullException.ThrowIfNull(terminalEvent);

        // The session lookup cannot be cancelled, and a missing session yields
        // MonotonicEpochId.Unknown rather than an error.
        var epoch = (await repository.GetSessionAsync(terminalEvent.SessionId, CancellationToken.None).ConfigureAwait(false))?.MonotonicEpoch
            ?? MonotonicEpochId.Unknown;

        // The subject id and the final key both use the event id's hyphen-free "N" form, so the
        // key is "event-recorded:" plus the subject id.
        return new AuditEntry(
            AuditEntryId.New(),
            terminalEvent.EndedAtUtc,
            terminalEvent.EndedAt,
            epoch,
            AuditAction.EventRecorded,
            EventSubjectType,
            terminalEvent.Id.Value.ToString("N"),
            $"Event recorded with evidence outcome {terminalEvent.EvidenceWrite.Status}.",
            DefaultActor,
            $"event-recorded:{terminalEvent.Id.Value:N}");
    }
}
