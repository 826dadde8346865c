/*
 * Appends contamination qualifications for three kinds of record: noise events, retained segments
 * and classification revisions. It reads them back for export as one snapshot for a list of event
 * ids, bounded by maxRecords.
 */
using ValdeNo.Core.Monitoring;

namespace ValdeNo.Application.Monitoring;

public interface IMonitoringContaminationPersistenceRepository
{
    ValueTask AppendEventContaminationQualificationAsync(
        NoiseEventContaminationQualification qualification,
        CancellationToken cancellationToken = default);

    ValueTask AppendRetainedSegmentContaminationQualificationAsync(
        RetainedSegmentContaminationQualification qualification,
        CancellationToken cancellationToken = default);

    ValueTask AppendClassificationRevisionContaminationQualificationAsync(
        ClassificationRevisionContaminationQualification qualification,
        CancellationToken cancellationToken = default);

    ValueTask<MonitoringExportContaminationSnapshot> GetExportContaminationSnapshotAsync(
        IReadOnlyCollection<NoiseEventId> eventIds,
        int maxRecords,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes the qualification time from the caller and, like the export read, a list of event ids
    /// plus a maxRecords bound. The int result is returned to the caller.
    /// </summary>
    ValueTask<int> ReconcileMissingContaminationQualificationsAsync(
        IReadOnlyCollection<NoiseEventId> eventIds,
        int maxRecords,
        DateTimeOffset qualifiedAtUtc,
        CancellationToken cancellationToken = default);
}
