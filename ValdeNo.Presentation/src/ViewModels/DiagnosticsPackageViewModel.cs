/*
 * Runs the offline diagnostics ZIP screen as a small state machine: load a preview, then export. A
 * caller brackets a preview load with BeginPreview, then ApplyPreview or ReportPreviewFailure.
 * Once a preview exists, TryCreateRequest builds a DiagnosticsPackageRequest from the destination
 * path and that preview. BeginExport followed by ReportSuccess, ReportFailure or ReportCancelled
 * then ends the run. State, busy flag and detail are plain fields set outside SetProperty, so
 * every transition ends in RaiseWorkflowChanged to refresh the derived bindings.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using ValdeNo.Application.Diagnostics;

namespace ValdeNo.Presentation.ViewModels;

public sealed class DiagnosticsPackageViewModel : ObservableObject
{
    /// <summary>
    /// Mutable backing lists that ApplyPreview refills; the UI sees them only through the read-only
    /// wrappers built in the constructor.
    /// </summary>
    private readonly ObservableCollection<DiagnosticsPreviewValue> _previewValues = [];
    private readonly ObservableCollection<DiagnosticsPreviewItem> _includedItems = [];
    private readonly ObservableCollection<string> _excludedItems = [];
    private readonly ObservableCollection<string> _archiveEntries = [];
    private readonly ReadOnlyObservableCollection<DiagnosticsPreviewValue> _readOnlyPreviewValues;
    private readonly ReadOnlyObservableCollection<DiagnosticsPreviewItem> _readOnlyIncludedItems;
    private readonly ReadOnlyObservableCollection<string> _readOnlyExcludedItems;
    private readonly ReadOnlyObservableCollection<string> _readOnlyArchiveEntries;
    /// <summary>
    /// Last applied preview; nothing resets it, so later failures fall back to PreviewReady instead
    /// of NeedsPreview.
    /// </summary>
    private DiagnosticsPreview? _preview;
    private string? _destinationPath;
    private DiagnosticsPackageUiState _state;
    private string? _statusDetail;
    private bool _isBusy;

    private readonly string _privacyConfirmationText = "此离线诊断 ZIP 绝不包含 WAV 或任何音频、SQLite 数据库、事件文本、分类原始标签、用户路径、设备名称、端点/容器 ID、证据路径、令牌或凭据。已查看上方条目后，是否生成？";
    private readonly string _previewBoundaryText = "请先生成预览。预览只显示本包允许的脱敏字段、固定 ZIP 条目和明确排除项；不会读取或显示音频、事件内容或数据库内容。";

    public DiagnosticsPackageViewModel()
    {
        // The wrappers are created once over the backing lists, so bindings to PreviewValues and
        // the others stay attached while ApplyPreview swaps contents.
        _readOnlyPreviewValues = new ReadOnlyObservableCollection<DiagnosticsPreviewValue>(_previewValues);
        _readOnlyIncludedItems = new ReadOnlyObservableCollection<DiagnosticsPreviewItem>(_includedItems);
        _readOnlyExcludedItems = new ReadOnlyObservableCollection<string>(_excludedItems);
        _readOnlyArchiveEntries = new ReadOnlyObservableCollection<string>(_archiveEntries);
    }

    public ReadOnlyObservableCollection<DiagnosticsPreviewValue> PreviewValues => _readOnlyPreviewValues;
    public ReadOnlyObservableCollection<DiagnosticsPreviewItem> IncludedItems => _readOnlyIncludedItems;
    public ReadOnlyObservableCollection<string> ExcludedItems => _readOnlyExcludedItems;
    public ReadOnlyObservableCollection<string> ArchiveEntries => _readOnlyArchiveEntries;
    public bool HasPreview => _preview is not null;

    public string? DestinationPath
    {
        get => _destinationPath;
        set
        {
            // Blank input becomes null and other input is trimmed, so " C:\d.zip " is stored as
            // C:\d.zip and whitespace equals no path.
            var normalized = string.IsNullOrWhiteSpace(value) ? null : value.Trim();
            // Only a real change clears an earlier validation failure, so editing the path lets
            // the user retry.
            if (SetProperty(ref _destinationPath, normalized))
            {
                ResetValidationAfterInputChange();
            }
        }
    }

    public DiagnosticsPackageUiState State => _state;
    public bool IsBusy => _isBusy;
    public bool CanCreatePreview => !IsBusy;
    public bool CanGeneratePackage => HasPreview && !IsBusy;
    public string PrivacyConfirmationText => _privacyConfirmationText;
    public string PreviewBoundaryText => _previewBoundaryText;

    /// <summary>
    /// NeedsPreview and Exporting always show fixed text; the other states prefer the detail set by
    /// the last transition and fall back to a generic message when it is null.
    /// </summary>
    public string StatusText => State switch
    {
        DiagnosticsPackageUiState.NeedsPreview => "请先主动生成只读预览；未预览时不能生成诊断 ZIP。",
        DiagnosticsPackageUiState.PreviewReady => _statusDetail ?? "预览已就绪。请核对允许项和排除项，再选择 ZIP 保存位置。",
        DiagnosticsPackageUiState.ValidationFailed => _statusDetail ?? "离线诊断 ZIP 的保存条件未完成。",
        DiagnosticsPackageUiState.Exporting => "正在生成并校验离线诊断 ZIP；请勿关闭应用。",
        DiagnosticsPackageUiState.Succeeded => _statusDetail ?? "离线诊断 ZIP 已生成。",
        DiagnosticsPackageUiState.Failed => _statusDetail ?? "离线诊断 ZIP 未生成。",
        DiagnosticsPackageUiState.Cancelled => _statusDetail ?? "已取消离线诊断 ZIP 生成；未发布文件。",
        _ => "离线诊断状态未知。"
    };

    public string? StatusDetail => _statusDetail;

    /// <summary>
    /// Finishes a preview load. It replaces the four lists in place, clears the busy flag set by
    /// BeginPreview, and records the generation time in round-trip "O" format plus the
    /// diagnostics.json hash.
    /// </summary>
    public void ApplyPreview(DiagnosticsPreview preview)
    {
        ArgumentNullException.ThrowIfNull(preview);

        _preview = preview;
        Replace(_previewValues, preview.Values);
        Replace(_includedItems, preview.IncludedItems);
        Replace(_excludedItems, preview.ExcludedItems);
        Replace(_archiveEntries, preview.ArchiveEntries);
        _isBusy = false;
        _state = DiagnosticsPackageUiState.PreviewReady;
        _statusDetail = $"预览已生成（UTC {preview.GeneratedAtUtc.ToString("O", CultureInfo.InvariantCulture)}；diagnostics.json SHA-256 {preview.DiagnosticsJsonSha256}）。";
        RaiseWorkflowChanged();
    }

    public void BeginPreview()
    {
        // Overlap throws instead of returning false; the state is left as is, so the previous
        // message stays while busy.
        EnsureNotBusy();
        _isBusy = true;
        _statusDetail = null;
        RaiseWorkflowChanged();
    }

    public void ReportPreviewFailure()
    {
        _isBusy = false;
        // A failed reload keeps an earlier preview usable, returning to PreviewReady when one
        // exists and to NeedsPreview otherwise.
        _state = HasPreview ? DiagnosticsPackageUiState.PreviewReady : DiagnosticsPackageUiState.NeedsPreview;
        _statusDetail = "无法读取本机诊断预览；未写入任何 ZIP。请检查本机存储状态后重试。";
        RaiseWorkflowChanged();
    }

    /// <summary>
    /// Validates without starting work. While busy it returns false silently. With no preview, or a
    /// path the request constructor rejects, it records ValidationFailed and returns false.
    /// </summary>
    public bool TryCreateRequest(out DiagnosticsPackageRequest? request)
    {
        request = null;
        if (IsBusy)
        {
            return false;
        }
        if (_preview is null)
        {
            ReportValidationFailure("请先主动生成并查看离线诊断包预览。未预览时不能生成 ZIP。");
            return false;
        }
        try
        {
            // A null path is passed as an empty string so the request constructor decides; an
            // ArgumentException from it becomes a validation message.
            request = new DiagnosticsPackageRequest(DestinationPath ?? string.Empty, _preview);
        }
        catch (ArgumentException)
        {
            ReportValidationFailure("请选择有效的完整 .zip 保存路径；应用不会自动创建目录或覆盖文件。");
            return false;
        }
        // A successful attempt after a failure restores PreviewReady and drops the stale failure
        // detail.
        if (_state == DiagnosticsPackageUiState.ValidationFailed)
        {
            _state = DiagnosticsPackageUiState.PreviewReady;
            _statusDetail = null;
            RaiseWorkflowChanged();
        }
        return true;
    }

    /// <summary>
    /// Meant to follow a successful TryCreateRequest; a missing preview throws here instead of
    /// being reported as a validation failure.
    /// </summary>
    public void BeginExport()
    {
        EnsureNotBusy();
        if (_preview is null)
        {
            throw new InvalidOperationException("A diagnostics package cannot start without a user-visible preview.");
        }
        _isBusy = true;
        _state = DiagnosticsPackageUiState.Exporting;
        _statusDetail = null;
        RaiseWorkflowChanged();
    }

    public void ReportSuccess(DiagnosticsPackageResult result)
    {
        ArgumentNullException.ThrowIfNull(result);
        // Only the file-name part of the destination is shown, alongside the hash and the
        // invariant-formatted byte length.
        Complete(DiagnosticsPackageUiState.Succeeded, $"离线诊断 ZIP 已生成：{Path.GetFileName(result.DestinationPath)}；SHA-256 {result.Sha256}；{result.ByteLength.ToString(CultureInfo.InvariantCulture)} 字节。");
    }

    public void ReportFailure()
    {
        Complete(DiagnosticsPackageUiState.Failed, "离线诊断 ZIP 未生成；不会发布部分文件或覆盖已有文件。");
    }

    public void ReportCancelled()
    {
        Complete(DiagnosticsPackageUiState.Cancelled, "已取消离线诊断 ZIP 生成；未发布文件。");
    }

    /// <summary>
    /// Clears and then re-adds, so bound views get one reset and then one add per item while the
    /// collection instance stays the same.
    /// </summary>
    private static void Replace<T>(ObservableCollection<T> destination, IEnumerable<T> source)
    {
        ArgumentNullException.ThrowIfNull(destination);
        ArgumentNullException.ThrowIfNull(source);
        destination.Clear();
        foreach (var item in source)
        {
            destination.Add(item);
        }
    }

    private void ReportValidationFailure(string detail)
    {
        _state = DiagnosticsPackageUiState.ValidationFailed;
        _statusDetail = detail;
        RaiseWorkflowChanged();
    }

    /// <summary>
    /// Shared ending for all three outcomes; clearing busy re-enables both preview and generation.
    /// </summary>
    private void Complete(DiagnosticsPackageUiState state, string detail)
    {
        _isBusy = false;
        _state = state;
        _statusDetail = detail;
        RaiseWorkflowChanged();
    }

    private void EnsureNotBusy()
    {
        if (IsBusy)
        {
            throw new InvalidOperationException("A diagnostics package operation is already in progress.");
        }
    }

    /// <summary>
    /// Acts only on ValidationFailed, so input edits never disturb an export in progress or a
    /// finished result.
    /// </summary>
    private void ResetValidationAfterInputChange()
    {
        if (_state != DiagnosticsPackageUiState.ValidationFailed)
        {
            return;
        }
        _state = HasPreview ? DiagnosticsPackageUiState.PreviewReady : DiagnosticsPackageUiState.NeedsPreview;
        _statusDetail = null;
        RaiseWorkflowChanged();
    }

    /// <summary>
    /// Every workflow property is raised because all of them are computed from fields changed
    /// without individual notifications.
    /// </summary>
    private void RaiseWorkflowChanged()
    {
        OnPropertyChanged(nameof(HasPreview));
        OnPropertyChanged(nameof(State));
        OnPropertyChanged(nameof(IsBusy));
        OnPropertyChanged(nameof(CanCreatePreview));
        OnPropertyChanged(nameof(CanGeneratePackage));
        OnPropertyChanged(nameof(StatusDetail));
        OnPropertyChanged(nameof(StatusText));
    }
}
