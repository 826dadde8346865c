/*
 * Reads one export snapshot for a given snapshot range, asynchronously and cancellably.
 */
using ValdeNo.Core.Monitoring;

namespace ValdeNo.Application.Export;

public interface IExportSnapshotRepository
{
    ValueTask<ExportSnapshot> GetExportSnapshotAsync(
        ExportSnapshotRange range,
        CancellationToken cancellationToken = default);
}
