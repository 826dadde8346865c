/*
 * Stages occurrences, lists pending ids, reads one pending occurrence by id and completes it, all
 * synchronously.
 */
namespace ValdeNo.Application.Statistics;

public interface IMonitoredHighNoiseOccurrenceDurableSpool
{
    void StageOccurrence(MonitoredHighNoiseOccurrenceRecord occurrence);

    IReadOnlyList<Guid> GetPendingOccurrenceIds();

    MonitoredHighNoiseOccurrenceRecord ReadPendingOccurrence(Guid occurrenceId);

    void CompleteOccurrence(Guid occurrenceId);
}
