/*
 * Pairs a published export package with its audit outcome, and the two factories fix which status
 * goes with which failure detail.
 */
using ValdeNo.Application.Export;

namespace ValdeNo.App.Wpf;

/// <summary>package と监测审计状态的显式结果 / Explicit result of a package and its audit status.</summary>
internal sealed record MonitoringExportResult(
    ExportPackageResult Package,
    MonitoringExportAuditStatus AuditStatus,
    string? AuditFailureDetail)
{
    /// <summary>
    /// Only Recorded counts as audited; Failed or any other status reads false.
    /// </summary>
    public bool IsAudited => AuditStatus == MonitoringExportAuditStatus.Recorded;

    public static MonitoringExportResult Audited(ExportPackageResult package)
    {
        ArgumentNullException.ThrowIfNull(package);

        return new MonitoringExportResult(
            package,
            MonitoringExportAuditStatus.Recorded,
            AuditFailureDetail: null);
    }

    public static MonitoringExportResult PublishedWithoutAudit(
        ExportPackageResult package,
        string auditFailureDetail)
    {
        ArgumentNullException.ThrowIfNull(package);
        // Rejects null, empty or whitespace detail, so this factory never builds a failed result
        // without a reason, and it stores the reason trimmed.
        ArgumentException.ThrowIfNullOrWhiteSpace(auditFailureDetail);

        return new MonitoringExportResult(
            package,
            MonitoringExportAuditStatus.Failed,
            auditFailureDetail.Trim());
    }
}
