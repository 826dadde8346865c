namespace ValdeNo.App.Wpf;

/// <summary>Whether the EventExported audit entry of a published export package was recorded.</summary>
internal enum MonitoringExportAuditStatus
{
    Recorded = 0,
    Failed = 1
}
