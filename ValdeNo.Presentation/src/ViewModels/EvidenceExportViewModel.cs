/*
 * Gathers a local date range, a ZIP destination and two sound-response options for an evidence
 * export, checks them, and reports progress and outcome as status text. TryCreateSubmission turns
 * the calendar dates into a half-open UTC range through TryCreateUtcRange and checks the path
 * through TryValidateDestinationPath. The first failure it meets is recorded as ValidationFailed.
 * The caller then runs BeginExport and ends with ReportSuccess, ReportAuditFailure, ReportFailure
 * or ReportCancelled. Editing any input after a failure returns the state to Ready.
 */
using System;
using System.Globalization;
using System.IO;
using ValdeNo.Application.Export;

namespace ValdeNo.Presentation.ViewModels;

public sealed class EvidenceExportViewModel : ObservableObject
{
    private string? _destinationPath;
    private EvidenceExportUiState _state;
    private string? _statusDetail;
    private bool _isBusy;
    /// <summary>
    /// The display-names option may only be true while complete history is true; the two setters
    /// below keep that rule.
    /// </summary>
    private bool _includeCompleteSoundResponseHistory;
    private bool _includeSoundResponseContentDisplayNames;

    public DateTime? StartDate
    {
        get => _startDate;
        set
        {
            // Only the calendar day is kept, so a value with a time of day is treated as midnight.
            // The summary is raised here because RaiseOperationStateChanged does not cover it.
            if (SetProperty(ref _startDate, value?.Date))
            {
                ResetValidationAfterInputChange();
                OnPropertyChanged(nameof(SelectionSummaryText));
            }
        }
    }

    public DateTime? EndDate
    {
        get => _endDate;
        set
        {
            if (SetProperty(ref _endDate, value?.Date))
            {
                ResetValidationAfterInputChange();
                OnPropertyChanged(nameof(SelectionSummaryText));
            }
        }
    }

    public string? DestinationPath
    {
        get => _destinationPath;
        set
        {
            // Blank input becomes null and other input is trimmed before comparison, so whitespace
            // edits do not count as changes.
            var normalized = string.IsNullOrWhiteSpace(value) ? null : value.Trim();
            if (SetProperty(ref _destinationPath, normalized))
            {
                ResetValidationAfterInputChange();
            }
        }
    }

    public bool IncludeCompleteSoundResponseHistory
    {
        get => _includeCompleteSoundResponseHistory;
        set
        {
            if (!SetProperty(ref _includeCompleteSoundResponseHistory, value))
            {
                return;
            }
            // Turning history off also drives the dependent option to false through its own
            // setter, so the rule holds before availability is re-announced.
            if (!value)
            {
                IncludeSoundResponseContentDisplayNames = false;
            }
            ResetValidationAfterInputChange();
            OnPropertyChanged(nameof(CanIncludeSoundResponseContentDisplayNames));
        }
    }

    public bool IncludeSoundResponseContentDisplayNames
    {
        get => _includeSoundResponseContentDisplayNames;
        set
        {
            // Enabling names while history is off stores false; for example, setting true with
            // history false leaves the field false and changes nothing.
            var nextValue = IncludeCompleteSoundResponseHistory && value;
            if (SetProperty(ref _includeSoundResponseContentDisplayNames, nextValue))
            {
                ResetValidationAfterInputChange();
            }
        }
    }

    public bool CanIncludeSoundResponseContentDisplayNames => IncludeCompleteSoundResponseHistory;

    public EvidenceExportUiState State => _state;
    public bool IsBusy => _isBusy;
    public bool CanExport => !IsBusy;
    public string PrivacyConfirmationText => _privacyConfirmationText;
    public string MeasurementBoundaryText => _measurementBoundaryText;

    /// <summary>
    /// Shows a range only when both dates are set; the wording counts the end day as included,
    /// matching the next-midnight exclusive end built in TryCreateUtcRange.
    /// </summary>
    public string SelectionSummaryText => StartDate is DateTime start && EndDate is DateTime end
        ? $"本地日期：{start.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)} 至 {end.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)}（含首尾日期）"
        : "请选择开始日期和结束日期";

    public string StatusText => State switch
    {
        EvidenceExportUiState.Ready => "请选择本地日期范围和 ZIP 保存位置；每次导出都会再次请求隐私确认。",
        EvidenceExportUiState.ValidationFailed => _statusDetail ?? "导出条件未完成。",
        EvidenceExportUiState.Exporting => "正在从一致快照生成并校验 ZIP；请勿关闭应用。",
        EvidenceExportUiState.Succeeded => _statusDetail ?? "导出完成，ZIP 与导出审计均已写入。",
        EvidenceExportUiState.AuditFailed => _statusDetail ?? "ZIP 已生成，但导出审计未写入。",
        EvidenceExportUiState.Failed => _statusDetail ?? "导出失败；不会把元数据单独伪装成完整证据包。",
        EvidenceExportUiState.Cancelled => _statusDetail ?? "导出已取消；未写入导出审计。",
        _ => "导出状态未知。"
    };
    public string? StatusDetail => _statusDetail;

    /// <summary>
    /// Checks run in a fixed order and stop at the first failure, so only one message is shown:
    /// busy (silent false), missing dates, end before start, UTC conversion, then destination.
    /// Success does not start the export; BeginExport is a separate call.
    /// </summary>
    public bool TryCreateSubmission(TimeZoneInfo localTimeZone, out EvidenceExportSubmission? submission)
    {
        ArgumentNullException.ThrowIfNull(localTimeZone);
        submission = null;
        if (IsBusy)
        {
            return false;
        }
        if (StartDate is not DateTime startDate || EndDate is not DateTime endDate)
        {
            ReportValidationFailure("请选择开始日期和结束日期。");
            return false;
        }
        if (endDate.Date < startDate.Date)
        {
            ReportValidationFailure("结束日期不能早于开始日期。");
            return false;
        }
        if (!TryCreateUtcRange(startDate, endDate, localTimeZone, out var range, out var rangeFailure))
        {
            ReportValidationFailure(rangeFailure!);
            return false;
        }
        if (!TryValidateDestinationPath(DestinationPath, out var destinationPath, out var pathFailure))
        {
            ReportValidationFailure(pathFailure!);
            return false;
        }
        submission = new EvidenceExportSubmission(
            range!,
            destinationPath!,
            IncludeCompleteSoundResponseHistory,
            IncludeSoundResponseContentDisplayNames);
        // A valid submission after a failure restores Ready and clears the stale message.
        if (_state == EvidenceExportUiState.ValidationFailed)
        {
            _state = EvidenceExportUiState.Ready;
            _statusDetail = null;
            RaiseOperationStateChanged();
        }
        return true;
    }

    public void BeginExport()
    {
        // Overlap throws instead of reporting; this method does not check that a submission was
        // built first.
        if (IsBusy)
        {
            throw new InvalidOperationException("An export is already in progress.");
        }
        _isBusy = true;
        _state = EvidenceExportUiState.Exporting;
        _statusDetail = null;
        RaiseOperationStateChanged();
    }

    public void ReportSuccess(ExportPackageResult package)
    {
        ArgumentNullException.ThrowIfNull(package);
        Complete(
            EvidenceExportUiState.Succeeded,
            $"导出完成：{package.DestinationPath}；SHA-256 {package.Sha256}；{package.EventCount.ToString(CultureInfo.InvariantCulture)} 个事件、{package.AudioFileCount.ToString(CultureInfo.InvariantCulture)} 个原始 WAV、{package.ClassificationRevisionCount.ToString(CultureInfo.InvariantCulture)} 个分析修订、{package.ReviewRevisionCount.ToString(CultureInfo.InvariantCulture)} 个人工复核修订；导出审计已写入。");
    }

    /// <summary>
    /// For a ZIP that was written without its audit record; the message keeps the path and hash so
    /// the produced file can still be found.
    /// </summary>
    public void ReportAuditFailure(ExportPackageResult package, string auditFailureDetail)
    {
        ArgumentNullException.ThrowIfNull(package);
        ArgumentException.ThrowIfNullOrWhiteSpace(auditFailureDetail);
        Complete(
            EvidenceExportUiState.AuditFailed,
            $"ZIP 已生成：{package.DestinationPath}；SHA-256 {package.Sha256}；包含 {package.ReviewRevisionCount.ToString(CultureInfo.InvariantCulture)} 个人工复核修订。但导出审计失败：{auditFailureDetail.Trim()}");
    }

    public void ReportFailure(string detail)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(detail);
        Complete(EvidenceExportUiState.Failed, detail.Trim());
    }

    public void ReportCancelled()
    {
        Complete(EvidenceExportUiState.Cancelled, "导出已取消；不会写入导出审计。");
    }

    /// <summary>
    /// Builds the span from local midnight of the start day up to local midnight after the end day,
    /// then converts both ends to UTC. For example, start and end both on day D in a fixed UTC+8
    /// zone give D-1 16:00 to D 16:00 UTC, exactly one local day.
    /// </summary>
    private static bool TryCreateUtcRange(
        DateTime startDate,
        DateTime endDate,
        TimeZoneInfo localTimeZone,
        out ExportSnapshotRange? range,
        out string? failure)
    {
        range = null;
        failure = null;
        // Unspecified kind makes the zone checks and ConvertTimeToUtc read the value as wall-clock
        // time in localTimeZone, not as machine-local or UTC time.
        var localStart = DateTime.SpecifyKind(startDate.Date, DateTimeKind.Unspecified);
        DateTime localEndExclusive;
        try
        {
            // AddDays throws only when the end date is the last day DateTime can represent, so
            // that case becomes a validation message.
            localEndExclusive = DateTime.SpecifyKind(endDate.Date.AddDays(1), DateTimeKind.Unspecified);
        }
        catch (ArgumentOutOfRangeException)
        {
            failure = "结束日期超出可导出的日期范围。";
            return false;
        }
        // In zones whose daylight-saving change falls at midnight, a boundary can be skipped or
        // repeated. That would leave the UTC edge undefined or doubled, so it is rejected rather
        // than guessed.
        if (localTimeZone.IsInvalidTime(localStart) || localTimeZone.IsInvalidTime(localEndExclusive))
        {
            failure = "所选本地日期边界落在夏令时无效时间，无法生成可靠的 UTC 导出范围。";
            return false;
        }
        if (localTimeZone.IsAmbiguousTime(localStart) || localTimeZone.IsAmbiguousTime(localEndExclusive))
        {
            failure = "所选本地日期边界落在夏令时重复时间，无法唯一确定 UTC 导出范围。";
            return false;
        }
        try
        {
            // Both edges carry a zero offset; an ArgumentException from conversion or from the
            // range constructor is reported instead of escaping.
            var startUtc = new DateTimeOffset(TimeZoneInfo.ConvertTimeToUtc(localStart, localTimeZone), TimeSpan.Zero);
            var endUtc = new DateTimeOffset(TimeZoneInfo.ConvertTimeToUtc(localEndExclusive, localTimeZone), TimeSpan.Zero);
            range = new ExportSnapshotRange(startUtc, endUtc);
            return true;
        }
        catch (ArgumentException exception)
        {
            failure = $"无法将所选本地日期转换为 UTC 导出范围：{exception.Message}";
            return false;
        }
    }

    /// <summary>
    /// Accepts only a fully qualified path that, after GetFullPath normalization, ends in a file
    /// name with a .zip extension in any letter case. Relative forms such as out.zip are refused
    /// before normalization, so they are never resolved against the working directory.
    /// </summary>
    private static bool TryValidateDestinationPath(string? candidate, out string? destinationPath, out string? failure)
    {
        destinationPath = null;
        failure = null;
        if (string.IsNullOrWhiteSpace(candidate))
        {
            failure = "请选择 ZIP 保存位置。应用不会自动创建未知目录。";
            return false;
        }
        if (!Path.IsPathFullyQualified(candidate))
        {
            failure = "ZIP 保存位置必须是完整路径。";
            return false;
        }
        string fullPath;
        try
        {
            fullPath = Path.GetFullPath(candidate);
        }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException)
        {
            failure = $"ZIP 保存位置无效：{exception.Message}";
            return false;
        }
        // A path ending in a separator has neither file name nor extension, so it fails here.
        if (!string.Equals(Path.GetExtension(fullPath), ".zip", StringComparison.OrdinalIgnoreCase)
            || string.IsNullOrEmpty(Path.GetFileName(fullPath)))
        {
            failure = "保存文件必须使用 .zip 扩展名并包含文件名。";
            return false;
        }
        destinationPath = fullPath;
        return true;
    }

    private void ReportValidationFailure(string detail)
    {
        _state = EvidenceExportUiState.ValidationFailed;
        _statusDetail = detail;
        RaiseOperationStateChanged();
    }

    /// <summary>
    /// Shared ending for all four outcomes; clearing busy re-enables CanExport.
    /// </summary>
    private void Complete(EvidenceExportUiState state, string detail)
    {
        _isBusy = false;
        _state = state;
        _statusDetail = detail;
        RaiseOperationStateChanged();
    }

    /// <summary>
    /// Only ValidationFailed is reset; a finished result stays visible until the next attempt
    /// changes the state.
    /// </summary>
    private void ResetValidationAfterInputChange()
    {
        if (_state != EvidenceExportUiState.ValidationFailed)
        {
            return;
        }
        _state = EvidenceExportUiState.Ready;
        _statusDetail = null;
        RaiseOperationStateChanged();
    }

    /// <summary>
    /// Raised after every transition because these properties are computed from fields that are set
    /// directly.
    /// </summary>
    private void RaiseOperationStateChanged()
    {
        OnPropertyChanged(nameof(State));
        OnPropertyChanged(nameof(IsBusy));
        OnPropertyChanged(nameof(CanExport));
        OnPropertyChanged(nameof(StatusDetail));
        OnPropertyChanged(nameof(StatusText));
    }

    private readonly string _privacyConfirmationText = "导出包会包含原始 WAV 音频，可能收录本人、家人、访客或其他可识别声音。请仅在合法、必要且已获得适当同意的范围内分享或提交。每次导出都必须重新确认。是否继续导出？";
    private readonly string _measurementBoundaryText = "生活噪声辅助记录，非专业计量报告；不构成专业声学测量、法定计量、执法、违法或责任认定结论。";

    /// <summary>
    /// Both dates start as today, so a fresh instance already holds a valid one-day range and
    /// summary.
    /// </summary>
    private DateTime? _startDate = DateTime.Today;
    private DateTime? _endDate = DateTime.Today;
}
