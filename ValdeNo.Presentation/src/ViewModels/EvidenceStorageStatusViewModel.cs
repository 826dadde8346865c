/*
 * Holds the latest storage admission snapshot and the selected event's audio-evidence retention
 * state, and exposes them to bindings as Chinese display text and boolean action gates.
 * ApplyAdmission or ApplyAdmissionSnapshot fill the admission fields, and ClearAdmission empties
 * them; each then raises change notifications for every property derived from those fields.
 * Loading the selected evidence is a handshake: BeginSelectedEvidenceLoad bumps a generation
 * counter and returns it. TryApplySelectedEvidence or TryReportSelectedEvidenceLoadFailure take
 * effect only while the event ID and generation still match, so results from superseded loads are
 * dropped. Every action gate is false while a load or an action is pending.
 */
using System.Globalization;
using ValdeNo.Application.Storage;
using ValdeNo.Core.Monitoring;

namespace ValdeNo.Presentation.ViewModels;

/// <summary>
/// Presents the current local evidence admission and explicit storage policy in Chinese.
/// </summary>
public sealed class EvidenceStorageStatusViewModel : ObservableObject
{
    /// <summary>
    /// Stored trimmed, or null when unset or whitespace, so EvidenceDirectoryText can fall back to
    /// its placeholder.
    /// </summary>
    private string? _evidenceDirectory;
    /// <summary>
    /// ClearAdmission does not reset this, so PolicyText and the limits shown in the usage texts
    /// keep the last applied policy after a clear.
    /// </summary>
    private StorageRetentionPolicy _policy = StorageRetentionPolicy.Default;
    /// <summary>
    /// Becomes true only in ApplyAdmissionSnapshot. It gates AdmissionReasonText, so stale or
    /// default reason flags are never described.
    /// </summary>
    private bool _hasAdmission;
    /// <summary>
    /// Null means not yet measured, which lets the usage texts show "not evaluated" instead of a
    /// misleading 0 B.
    /// </summary>
    private long? _currentEvidenceBytes;
    private long? _availableDiskBytes;
    /// <summary>
    /// Null means no evaluation. The status switch then falls to its default arm, and both the
    /// blocked and warning flags read false.
    /// </summary>
    private StorageWriteAdmissionDecision? _decision;
    /// <summary>
    /// A flag combination, so several reasons can be set at once; default means none.
    /// </summary>
    private StorageWriteAdmissionReason _reasons;
    private StorageRetentionExecutionResult? _automaticExecution;
    private StorageRetentionEvent? _selectedEvidence;
    /// <summary>
    /// Set when a load starts, before any result arrives. It names the current load and stays
    /// non-null even while _selectedEvidence is null.
    /// </summary>
    private NoiseEventId? _selectedEvidenceEventId;
    private string? _selectedEvidenceTimeRangeText;
    /// <summary>
    /// Incremented by every selection change or load start and never reset. Only the value returned
    /// by the latest BeginSelectedEvidenceLoad is accepted back.
    /// </summary>
    private long _selectedEvidenceLoadGeneration;
    private bool _isSelectedEvidenceLoading;
    private bool _hasSelectedEvidenceLoadFailure;
    private string? _selectedEvidenceActionResultText;
    private bool _isSelectedEvidenceActionPending;
    /// <summary>
    /// Placeholder shown until the first periodic refresh is reported.
    /// </summary>
    private string _periodicAdmissionRefreshStatusText =
        "启动完成后会定期重新评估本地证据留存；评估失败不会沿用旧的准入结果。";
    private bool _hasPeriodicAdmissionRefreshFailure;
    /// <summary>
    /// Placeholder shown until ReportConfigurationAuditStatus is first called.
    /// </summary>
    private string _configurationAuditStatusText =
        "本机设置保存后会追加配置变更审计；未完成时会保留待重放标记。";
    private bool _hasConfigurationAuditFailure;

    public string EvidenceDirectoryText =>
        string.IsNullOrWhiteSpace(_evidenceDirectory)
            ? "本地证据目录尚未初始化"
            : _evidenceDirectory;

    /// <summary>
    /// Reading this throws if the policy holds a non-positive duration or a negative byte count,
    /// because FormatDuration and FormatBytes reject them.
    /// </summary>
    public string PolicyText =>
        $"当前启动策略：保留 {FormatDuration(_policy.RetentionPeriod)}；上限 {FormatBytes(_policy.MaximumEvidenceBytes)}；" +
        $"回收站 {FormatDuration(_policy.RecycleBinRetentionPeriod)}；证据占用 {FormatBytes(_policy.EarlyWarningEvidenceBytes)} 预警；" +
        $"可用磁盘 {FormatBytes(_policy.EarlyWarningFreeDiskBytes)} 预警、{FormatBytes(_policy.MinimumFreeDiskBytes)} 安全下限。";

    /// <summary>
    /// The denominator comes from the policy, so it can change even when only the policy changes.
    /// </summary>
    public string CurrentEvidenceUsageText =>
        _currentEvidenceBytes is { } evidence
            ? $"实际证据占用：{FormatBytes(evidence)} / {FormatBytes(_policy.MaximumEvidenceBytes)}"
            : "实际证据占用：尚未完成评估";

    public string AvailableDiskText =>
        _availableDiskBytes is { } disk
            ? $"可用磁盘：{FormatBytes(disk)}（安全下限 {FormatBytes(_policy.MinimumFreeDiskBytes)}）"
            : "可用磁盘：尚未完成评估";

    public bool HasAdmission => _hasAdmission;
    /// <summary>
    /// When no admission has been applied, _decision is null and both of these flags are false.
    /// </summary>
    public bool IsAudioEvidenceBlocked => _decision == StorageWriteAdmissionDecision.BlockAudioEvidence;
    public bool IsAudioEvidenceWarning => _decision == StorageWriteAdmissionDecision.EarlyWarning;

    /// <summary>
    /// The discard arm also covers null. Undefined enum values cannot reach it, because
    /// ApplyAdmissionSnapshot rejects them.
    /// </summary>
    public string AdmissionStatusText => _decision switch
    {
        StorageWriteAdmissionDecision.Normal => "存储正常：可新增音频证据和元数据。",
        StorageWriteAdmissionDecision.EarlyWarning => "存储预警：仍可新增音频证据和元数据。",
        StorageWriteAdmissionDecision.BlockAudioEvidence => "已停止新增音频证据，但元数据继续保存。",
        _ => "存储状态尚未完成评估；不会据此允许新增音频证据。"
    };

    public string PeriodicAdmissionRefreshStatusText => _periodicAdmissionRefreshStatusText;

    public bool HasPeriodicAdmissionRefreshFailure => _hasPeriodicAdmissionRefreshFailure;

    public string ConfigurationAuditStatusText => _configurationAuditStatusText;

    public bool HasConfigurationAuditFailure => _hasConfigurationAuditFailure;

    public string AdmissionReasonText
    {
        get
        {
            // Before any admission, or after ClearAdmission, the flags are not interpreted at all.
            if (!_hasAdmission)
            {
                return "尚未取得可验证的本地存储测量。";
            }

            // Phrases are added in this fixed order and joined with a full-width semicolon. For
            // example, FreeDiskWarningThresholdReached together with DiskSafetyFloorReached yields
            // the free-disk warning phrase, then the safety-floor phrase.
            var reasons = new List<string>();
            if (_reasons.HasFlag(StorageWriteAdmissionReason.EvidenceUsageWarningThresholdReached))
            {
                reasons.Add($"证据占用已达到 {FormatBytes(_policy.EarlyWarningEvidenceBytes)} 预警线");
            }

            if (_reasons.HasFlag(StorageWriteAdmissionReason.FreeDiskWarningThresholdReached))
            {
                reasons.Add($"可用磁盘已达到 {FormatBytes(_policy.EarlyWarningFreeDiskBytes)} 预警线");
            }

            if (_reasons.HasFlag(StorageWriteAdmissionReason.DiskSafetyFloorReached))
            {
                reasons.Add($"可用磁盘已达到 {FormatBytes(_policy.MinimumFreeDiskBytes)} 安全下限");
            }

            if (_reasons.HasFlag(StorageWriteAdmissionReason.EvidenceCapacityExceeded))
            {
                reasons.Add($"证据占用超过 {FormatBytes(_policy.MaximumEvidenceBytes)} 上限");
            }

            if (_reasons.HasFlag(StorageWriteAdmissionReason.EvidenceCapacityBlockedByLockedEvidence))
            {
                reasons.Add("已锁定的音频证据使容量无法自动回收");
            }

            if (_reasons.HasFlag(StorageWriteAdmissionReason.AutomaticRetentionExecutionFailed))
            {
                reasons.Add("自动留存处理存在失败，未把失败的空间计为已回收");
            }

            // Flags set to default, or containing only bits not tested above, produce the "below
            // thresholds" sentence.
            return reasons.Count == 0
                ? "未达到证据占用或可用磁盘预警线。"
                : string.Join("；", reasons);
        }
    }

    public string AutomaticRetentionText
    {
        get
        {
            if (_automaticExecution is null)
            {
                return "本次存储评估未执行自动留存操作。";
            }

            // On failure only the attempted count is shown, not ExecutedCount. Both counts use
            // invariant culture so the digits are not localized.
            return _automaticExecution.HasFailures
                ? $"本次自动留存已尝试 {_automaticExecution.Items.Length.ToString(CultureInfo.InvariantCulture)} 项，其中存在失败；未将失败空间视为已回收。"
                : $"本次自动留存已尝试 {_automaticExecution.Items.Length.ToString(CultureInfo.InvariantCulture)} 项，完成 {_automaticExecution.ExecutedCount.ToString(CultureInfo.InvariantCulture)} 项。";
        }
    }

    public bool HasSelectedEvidenceLifecycle => _selectedEvidence is not null;
    public NoiseEventId? SelectedEvidenceEventId => _selectedEvidenceEventId;
    public bool IsSelectedEvidenceLoading => _isSelectedEvidenceLoading;
    public bool HasSelectedEvidenceLoadFailure => _hasSelectedEvidenceLoadFailure;

    public string SelectedEvidenceStateText
    {
        get
        {
            // The order matters: the loading state hides any failure, and a failure hides any
            // candidate text.
            if (_isSelectedEvidenceLoading)
            {
                return "正在读取所选事件的音频证据留存状态……";
            }

            if (_hasSelectedEvidenceLoadFailure)
            {
                return "无法读取所选事件的音频证据留存状态；操作已禁用。";
            }

            var candidate = _selectedEvidence?.Candidate;
            if (candidate is null)
            {
                return "所选事件没有可操作的音频证据留存状态。";
            }

            var protection = candidate.IsLocked ? "已锁定" : "未锁定";
            // A deleted candidate always reports 0 B, whatever EvidenceBytes still holds.
            var usage = candidate.State == StorageEvidenceState.Deleted
                ? "当前音频证据占用 0 B"
                : $"当前音频证据占用 {FormatBytes(candidate.EvidenceBytes)}";
            var state = candidate.State switch
            {
                StorageEvidenceState.Active => "保留中",
                StorageEvidenceState.Trashed => "回收站留存中",
                StorageEvidenceState.Deleted => "音频证据已永久删除",
                StorageEvidenceState.PendingPermanentDelete => "音频证据永久删除处理中，等待可安全完成",
                _ => "音频证据状态未知"
            };
            return $"{state} · {protection} · {usage}";
        }
    }

    public string SelectedEvidenceScopeNotice => HasSelectedEvidenceLifecycle
        ? "这些操作只改变所选事件的音频证据留存；保存的事件元数据、时间、规则和审计记录都会保留。"
        : "选择一条有音频证据的事件后，才能调整其留存；保存的事件元数据不会在此删除。";

    /// <summary>
    /// The time-range line appears only when a load supplied it. ApplySelectedEvidence nulls it, so
    /// a directly applied selection shows the warning alone.
    /// </summary>
    public string PermanentDeleteConfirmationText =>
        HasSelectedEvidenceLifecycle
            ? (string.IsNullOrWhiteSpace(_selectedEvidenceTimeRangeText)
                ? string.Empty
                : $"记录时间：{_selectedEvidenceTimeRangeText}{Environment.NewLine}{Environment.NewLine}") +
              $"永久删除只删除该记录的音频证据，无法恢复；保存的事件元数据会保留。是否继续？"
            : "尚未选择可永久删除音频证据的事件；保存的事件元数据不会在此删除。";

    /// <summary>
    /// Locking needs an unlocked candidate in the Active or Trashed state. Unlocking below is the
    /// mirror case, with the same state set.
    /// </summary>
    public bool CanLockSelectedEvidence => !_isSelectedEvidenceLoading
        && !_isSelectedEvidenceActionPending
        && _selectedEvidenceEventId is not null
        && _selectedEvidence?.Candidate is { IsLocked: false } candidate
        && candidate.State is StorageEvidenceState.Active or StorageEvidenceState.Trashed;

    public bool CanUnlockSelectedEvidence => !_isSelectedEvidenceLoading
        && !_isSelectedEvidenceActionPending
        && _selectedEvidenceEventId is not null
        && _selectedEvidence?.Candidate is { IsLocked: true } candidate
        && candidate.State is StorageEvidenceState.Active or StorageEvidenceState.Trashed;

    /// <summary>
    /// Only Active evidence that still has evidence references can be moved to the recycle bin.
    /// </summary>
    public bool CanMoveSelectedEvidenceToRecycleBin => !_isSelectedEvidenceLoading
        && !_isSelectedEvidenceActionPending
        && _selectedEvidenceEventId is not null
        && _selectedEvidence?.Candidate is { } candidate
        && candidate.State == StorageEvidenceState.Active
        && candidate.HasEvidenceReferences;

    /// <summary>
    /// The null-propagating comparison yields false when nothing is selected. Unlike lock, this
    /// gate ignores whether the evidence is locked.
    /// </summary>
    public bool CanRestoreSelectedEvidence => !_isSelectedEvidenceLoading
        && !_isSelectedEvidenceActionPending
        && _selectedEvidenceEventId is not null
        && _selectedEvidence?.Candidate.State == StorageEvidenceState.Trashed;

    /// <summary>
    /// Allowed for any non-Deleted candidate that occupies storage. It is also allowed for a
    /// pending delete that still has references, so an interrupted deletion can be retried.
    /// </summary>
    public bool CanPermanentlyDeleteSelectedEvidence => !_isSelectedEvidenceLoading
        && !_isSelectedEvidenceActionPending
        && _selectedEvidenceEventId is not null
        && _selectedEvidence?.Candidate is { } candidate
        && candidate.State != StorageEvidenceState.Deleted
        && (candidate.OccupiesEvidenceStorage ||
            (candidate.State == StorageEvidenceState.PendingPermanentDelete && candidate.HasEvidenceReferences));

    /// <summary>
    /// Unlike the other gates, this one checks for a load failure. It is true when the loaded
    /// result has no candidate, and otherwise only for Active evidence.
    /// </summary>
    public bool CanPlaySelectedEvidence => !_isSelectedEvidenceLoading
        && !_hasSelectedEvidenceLoadFailure
        && !_isSelectedEvidenceActionPending
        && _selectedEvidenceEventId is not null
        && (_selectedEvidence?.Candidate is null || _selectedEvidence.Candidate.State == StorageEvidenceState.Active);

    public string SelectedEvidenceActionResultText => string.IsNullOrWhiteSpace(_selectedEvidenceActionResultText)
        ? "尚未对所选事件执行音频证据留存操作。"
        : _selectedEvidenceActionResultText;

    public bool IsSelectedEvidenceActionPending => _isSelectedEvidenceActionPending;

    /// <summary>Replaces only the localized evidence-directory display text.</summary>
    public void ConfigureEvidenceDirectory(string? evidenceDirectory)
    {
        // Whitespace-only input becomes null, so the placeholder is shown instead of blank text.
        var normalized = string.IsNullOrWhiteSpace(evidenceDirectory)
            ? null
            : evidenceDirectory.Trim();

        // The derived text is notified only when the stored value actually changes.
        if (SetProperty(ref _evidenceDirectory, normalized))
        {
            OnPropertyChanged(nameof(EvidenceDirectoryText));
        }
    }

    /// <summary>Displays the policy and measurements from a completed admission result.</summary>
    public void ApplyAdmission(StorageWriteAdmissionResult admission)
    {
        ArgumentNullException.ThrowIfNull(admission);
        // The measurements come from FinalPlan, the plan's state after any automatic retention
        // recorded in ExecutionResult.
        var plan = admission.FinalPlan;
        ApplyAdmissionSnapshot(
            plan.Policy,
            plan.CurrentEvidenceBytes,
            plan.AvailableDiskBytes,
            admission.Decision,
            admission.Reasons,
            admission.ExecutionResult);
    }

    /// <summary>
    /// Displays a policy and measurement snapshot. No local storage inspection or automatic deletion
    /// is performed here.
    /// </summary>
    public void ApplyAdmissionSnapshot(
        StorageRetentionPolicy policy,
        long currentEvidenceBytes,
        long availableDiskBytes,
        StorageWriteAdmissionDecision decision,
        StorageWriteAdmissionReason reasons,
        StorageRetentionExecutionResult? automaticExecution = null)
    {
        ArgumentNullException.ThrowIfNull(policy);
        // Negative sizes are rejected here, because FormatBytes would otherwise throw later when
        // the text is read.
        ArgumentOutOfRangeException.ThrowIfNegative(currentEvidenceBytes);
        ArgumentOutOfRangeException.ThrowIfNegative(availableDiskBytes);
        // Enum.IsDefined rejects out-of-range casts. The reasons are not checked, since any flag
        // combination is valid.
        if (!Enum.IsDefined(decision))
        {
            throw new ArgumentOutOfRangeException(
                nameof(decision),
                decision,
                "The storage admission decision is not defined.");
        }

        // Every field is assigned before notifying, so bindings never read a half-applied
        // snapshot.
        _policy = policy;
        _currentEvidenceBytes = currentEvidenceBytes;
        _availableDiskBytes = availableDiskBytes;
        _decision = decision;
        _reasons = reasons;
        _automaticExecution = automaticExecution;
        _hasAdmission = true;
        NotifyAdmissionChanged();
    }

    /// <summary>Clears measured values without allowing inferred admission.</summary>
    public void ClearAdmission()
    {
        // The policy is kept, while every measured value returns to its unevaluated state.
        _hasAdmission = false;
        _currentEvidenceBytes = null;
        _availableDiskBytes = null;
        _decision = null;
        _reasons = default;
        _automaticExecution = null;
        NotifyAdmissionChanged();
    }


    public void ReportPeriodicAdmissionRefreshSucceeded()
    {
        _periodicAdmissionRefreshStatusText = "最近一次本地证据留存定期评估已完成。";
        _hasPeriodicAdmissionRefreshFailure = false;
        OnPropertyChanged(nameof(PeriodicAdmissionRefreshStatusText));
        OnPropertyChanged(nameof(HasPeriodicAdmissionRefreshFailure));
    }

    public void ReportPeriodicAdmissionRefreshFailure(string message)
    {
        // The caller's message replaces the text after trimming. A blank message throws and leaves
        // the previous status unchanged.
        ArgumentException.ThrowIfNullOrWhiteSpace(message);
        _periodicAdmissionRefreshStatusText = message.Trim();
        _hasPeriodicAdmissionRefreshFailure = true;
        OnPropertyChanged(nameof(PeriodicAdmissionRefreshStatusText));
        OnPropertyChanged(nameof(HasPeriodicAdmissionRefreshFailure));
    }

    public void ReportConfigurationAuditStatus(string message, bool isFailure)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(message);
        _configurationAuditStatusText = message.Trim();
        // Success or failure is decided entirely by the caller's flag, not by the message text.
        _hasConfigurationAuditFailure = isFailure;
        OnPropertyChanged(nameof(ConfigurationAuditStatusText));
        OnPropertyChanged(nameof(HasConfigurationAuditFailure));
    }

    /// <summary>Displays the selected event's evidence-lifecycle state; it never selects an implicit event.</summary>
    public void ApplySelectedEvidence(StorageRetentionEvent? selectedEvidence)
    {
        // Bumping the generation invalidates any in-flight load, so its late Try* results are
        // rejected.
        _selectedEvidenceLoadGeneration++;
        _selectedEvidence = selectedEvidence;
        // A null selection also clears the event ID, which disables every action gate.
        _selectedEvidenceEventId = selectedEvidence?.Candidate.EventId;
        _selectedEvidenceTimeRangeText = null;
        _isSelectedEvidenceLoading = false;
        _hasSelectedEvidenceLoadFailure = false;
        _selectedEvidenceActionResultText = null;
        _isSelectedEvidenceActionPending = false;
        NotifySelectedEvidenceChanged();
    }

    public long BeginSelectedEvidenceLoad(NoiseEventId eventId, string eventTimeRangeText)
    {
        // An empty GUID is rejected, so the current-load check never matches an unset ID.
        if (eventId.Value == Guid.Empty)
        {
            throw new ArgumentException(
                "A selected evidence read requires a non-empty event ID.",
                nameof(eventId));
        }

        ArgumentException.ThrowIfNullOrWhiteSpace(eventTimeRangeText);
        // The caller must pass this returned generation back, together with the same eventId, to
        // apply the result.
        _selectedEvidenceLoadGeneration++;
        _selectedEvidenceEventId = eventId;
        _selectedEvidenceTimeRangeText = eventTimeRangeText.Trim();
        // The previous event's lifecycle is dropped, so its state cannot enable actions while the
        // new event loads.
        _selectedEvidence = null;
        _isSelectedEvidenceLoading = true;
        _hasSelectedEvidenceLoadFailure = false;
        _selectedEvidenceActionResultText = null;
        _isSelectedEvidenceActionPending = false;
        NotifySelectedEvidenceChanged();
        return _selectedEvidenceLoadGeneration;
    }

    public bool TryApplySelectedEvidence(
        NoiseEventId eventId,
        long generation,
        StorageRetentionEvent? selectedEvidence)
    {
        // Rejects superseded loads and evidence that belongs to another event. For example, if a
        // load for A gets generation 5 and a load for B then gets 6, A's result with 5 returns
        // false. A null result is accepted and means the event has no lifecycle.
        if (!IsCurrentSelectedEvidenceLoad(eventId, generation) ||
            selectedEvidence is not null && selectedEvidence.Candidate.EventId != eventId)
        {
            return false;
        }

        // The event ID and time-range text set at load start are kept.
        _selectedEvidence = selectedEvidence;
        _isSelectedEvidenceLoading = false;
        _hasSelectedEvidenceLoadFailure = false;
        _selectedEvidenceActionResultText = null;
        _isSelectedEvidenceActionPending = false;
        NotifySelectedEvidenceChanged();
        return true;
    }

    public bool TryReportSelectedEvidenceLoadFailure(NoiseEventId eventId, long generation)
    {
        if (!IsCurrentSelectedEvidenceLoad(eventId, generation))
        {
            return false;
        }

        // The failure text replaces the default action-result sentence. The failure flag keeps
        // every action gate false until the next selection or load.
        _selectedEvidence = null;
        _isSelectedEvidenceLoading = false;
        _hasSelectedEvidenceLoadFailure = true;
        _selectedEvidenceActionResultText = "无法读取该记录的音频证据留存状态；操作保持禁用。";
        _isSelectedEvidenceActionPending = false;
        NotifySelectedEvidenceChanged();
        return true;
    }

    public void ClearSelectedEvidenceSelection()
    {
        ApplySelectedEvidence(null);
    }

    public void SetSelectedEvidenceActionPending(bool isPending)
    {
        // The property name is passed explicitly. Action gates are re-notified only when the flag
        // actually flips.
        if (SetProperty(ref _isSelectedEvidenceActionPending, isPending, nameof(IsSelectedEvidenceActionPending)))
        {
            NotifySelectedEvidenceActionAvailabilityChanged();
        }
    }

    public void ReportSelectedEvidenceActionResult(string actionText, bool succeeded)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(actionText);
        // The pending flag is left unchanged here, so the caller clears it separately with
        // SetSelectedEvidenceActionPending.
        _selectedEvidenceActionResultText = succeeded
            ? $"已完成：{actionText}。只改变音频证据留存，事件元数据保留。"
            : $"未完成：{actionText}。音频证据状态可能已被其他操作改变；事件元数据未被删除。";
        OnPropertyChanged(nameof(SelectedEvidenceActionResultText));
    }

    /// <summary>
    /// Any new property derived from the admission fields must be added here, or bindings will not
    /// refresh it.
    /// </summary>
    private void NotifyAdmissionChanged()
    {
        OnPropertyChanged(nameof(PolicyText));
        OnPropertyChanged(nameof(CurrentEvidenceUsageText));
        OnPropertyChanged(nameof(AvailableDiskText));
        OnPropertyChanged(nameof(HasAdmission));
        OnPropertyChanged(nameof(IsAudioEvidenceBlocked));
        OnPropertyChanged(nameof(IsAudioEvidenceWarning));
        OnPropertyChanged(nameof(AdmissionStatusText));
        OnPropertyChanged(nameof(AdmissionReasonText));
        OnPropertyChanged(nameof(AutomaticRetentionText));
    }

    /// <summary>
    /// Action gates are raised through the shared helper, so every gate stays in step with the
    /// state text.
    /// </summary>
    private void NotifySelectedEvidenceChanged()
    {
        OnPropertyChanged(nameof(SelectedEvidenceEventId));
        OnPropertyChanged(nameof(IsSelectedEvidenceLoading));
        OnPropertyChanged(nameof(HasSelectedEvidenceLoadFailure));
        OnPropertyChanged(nameof(HasSelectedEvidenceLifecycle));
        OnPropertyChanged(nameof(SelectedEvidenceStateText));
        OnPropertyChanged(nameof(SelectedEvidenceScopeNotice));
        OnPropertyChanged(nameof(PermanentDeleteConfirmationText));
        OnPropertyChanged(nameof(IsSelectedEvidenceActionPending));
        NotifySelectedEvidenceActionAvailabilityChanged();
        OnPropertyChanged(nameof(SelectedEvidenceActionResultText));
    }

    /// <summary>
    /// Both parts must match. A reused generation for a different event, or the same event with a
    /// newer generation, is treated as stale.
    /// </summary>
    private bool IsCurrentSelectedEvidenceLoad(NoiseEventId eventId, long generation) =>
        _selectedEvidenceEventId == eventId && _selectedEvidenceLoadGeneration == generation;

    private void NotifySelectedEvidenceActionAvailabilityChanged()
    {
        OnPropertyChanged(nameof(CanLockSelectedEvidence));
        OnPropertyChanged(nameof(CanUnlockSelectedEvidence));
        OnPropertyChanged(nameof(CanMoveSelectedEvidenceToRecycleBin));
        OnPropertyChanged(nameof(CanRestoreSelectedEvidence));
        OnPropertyChanged(nameof(CanPermanentlyDeleteSelectedEvidence));
        OnPropertyChanged(nameof(CanPlaySelectedEvidence));
    }

    /// <summary>
    /// Uses binary units, with up to two decimals and trailing zeros dropped. For example, 1023
    /// gives "1023 B", 1536 gives "1.5 KiB", and 1073741824 gives "1 GiB". GiB is the largest unit,
    /// so 5 TiB shows as "5120 GiB".
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(bytes);
        const long KiB = 1024L;
        const long MiB = 1024L * 1024;
        const long GiB = 1024L * 1024 * 1024;
        if (bytes < KiB)
        {
            return $"{bytes.ToString(CultureInfo.InvariantCulture)} B";
        }

        if (bytes < MiB)
        {
            return $"{(bytes / (double)KiB).ToString("0.##", CultureInfo.InvariantCulture)} KiB";
        }

        if (bytes < GiB)
        {
            return $"{(bytes / (double)MiB).ToString("0.##", CultureInfo.InvariantCulture)} MiB";
        }

        return $"{(bytes / (double)GiB).ToString("0.##", CultureInfo.InvariantCulture)} GiB";
    }

    /// <summary>
    /// Non-positive durations throw. Whole days print as days, and everything else prints as hours
    /// with one decimal. For example, 7 days gives "7 天", and 36 hours gives "36 小时" because 1.5
    /// days is not whole.
    /// </summary>
    private static string FormatDuration(TimeSpan duration)
    {
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(duration, TimeSpan.Zero);
        // The tolerance absorbs floating-point error in TotalDays, so an exact whole-day span
        // still prints as days.
        if (duration.TotalDays >= 1 && Math.Abs(duration.TotalDays - Math.Round(duration.TotalDays)) < 0.000001)
        {
            return
                $"{Math.Round(duration.TotalDays).ToString(CultureInfo.InvariantCulture)} 天";
        }

        return $"{duration.TotalHours.ToString("0.#", CultureInfo.InvariantCulture)} 小时";
    }
}
