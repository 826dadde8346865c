/*
 * Presents a calibration settings panel. It holds the current recording device, its profile
 * resolution, two eligibility results, the latest reference observation and the profile store load
 * result, and turns them into Chinese status text through read-only properties that compute on
 * each read. Callers push state in through ApplyProfileStoreLoadResult, ApplyActiveDevice,
 * ClearActiveDevice and ApplyReferenceObservation, and the Report methods set status text.
 * Reference calibration runs as follows: the user edits the four draft properties,
 * TryCreateReferenceRequest checks the device, eligibility, fingerprint, timing and parsed level,
 * and builds a validated request. A caller then saves it and reports the outcome through
 * ApplyReferenceSaveResult or one of the Report methods.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using ValdeNo.Application.Calibration;
using ValdeNo.Core.Calibration;
using ValdeNo.Core.Devices;
using ValdeNo.Core.Ports;
using ValdeNo.Presentation.Models;

namespace ValdeNo.Presentation.ViewModels;

public sealed class CalibrationSettingsViewModel : ObservableObject
{
    /// <summary>
    /// Null until ApplyActiveDevice runs and again after ClearActiveDevice. Its Fingerprint is the
    /// key that observations and requests must match.
    /// </summary>
    private AudioDeviceSnapshot? _activeDevice;
    private CalibrationProfileResolution? _activeResolution;
    private CalibrationProfileAvailability? _automaticEligibility;
    private CalibrationProfileAvailability? _referenceEligibility;
    /// <summary>
    /// Kept only while it belongs to the active device. ApplyReferenceObservation drops mismatched
    /// snapshots, and a fingerprint change or ClearActiveDevice resets this to null.
    /// </summary>
    private ReferenceCalibrationObservationSnapshot? _referenceObservation;
    private CalibrationProfileStoreLoadResult? _storeLoadResult;
    private string _referenceLevelDbaText = string.Empty;
    private string _referenceSource = string.Empty;
    private string _environmentDescription = string.Empty;
    private string _note = string.Empty;
    private string _referenceInputErrorText = string.Empty;
    private string _referenceSaveStatusText = string.Empty;
    /// <summary>
    /// Initial text shown before any device status has been reported. ApplyActiveDevice and
    /// ClearActiveDevice overwrite it on a chain change or a clear.
    /// </summary>
    private string _automaticCalibrationStatusText =
        "自动校准：等待已打开设备的首个真实音频格式配置发布；不会阻塞实时输入。";

    public bool HasActiveDevice => _activeDevice is not null;

    public string ActiveDeviceText =>
        _activeDevice is null
            ? "尚未连接实际录音设备；不会显示或创建校准档案。"
            : $"当前设备：{_activeDevice.DisplayName}";

    public string ProcessingStateText
    {
        get
        {
            var device = _activeDevice;
            if (device is null)
            {
                return "处理链状态：等待实际录音设备。";
            }

            // The "0.#" format keeps at most one decimal, so a gain of 50 shows as "50" and 37.5
            // shows as "37.5". A null gain or sensitivity means the value was not observed and is
            // shown as such, not as zero.
            var inputVolume = device.InputGainPercent is { } gain
                ? $"可观察（{gain:0.#}%）"
                : "不可观察";
            var sensitivity = device.SensitivityInDbfs2 is { } value
                ? $"已观察（{value:0.###} dBFS@94 dB SPL）"
                : "未提供";
            // The sample rate uses the N0 format, which adds current-culture group separators, for
            // example 48000 becomes "48,000" under an English culture.
            return $"输入音量：{inputVolume}；音频增强：{DescribeEnhancements(device.Enhancements)}；" +
                   $"原始采集：{DescribeRawCapture(device.RawCapture)}；采样率：{device.Format.SampleRate:N0} Hz；" +
                   $"路径：{DescribeDeviceKind(device.Kind)}；Windows 灵敏度元数据：{sensitivity}。";
        }
    }

    public string AutomaticEligibilityText =>
        DescribeAutomaticEligibility(_automaticEligibility, _activeDevice);

    public string AutomaticCalibrationStatusText => _automaticCalibrationStatusText;

    public string ReferenceEligibilityText =>
        DescribeReferenceEligibility(_referenceEligibility);

    public string ActiveCalibrationText =>
        DescribeActiveCalibration(_activeResolution);

    public string ProfileStoreStatusText =>
        _storeLoadResult?.Status switch
        {
            CalibrationProfileStoreLoadStatus.Invalid =>
                _storeLoadResult.UserVisibleMessage ?? "本机校准档案无效或版本不受支持；当前保持未校准。",
            CalibrationProfileStoreLoadStatus.Unreadable =>
                _storeLoadResult.UserVisibleMessage ?? "无法读取本机校准档案；当前保持未校准。",
            CalibrationProfileStoreLoadStatus.Missing => "本机尚未保存校准档案。",
            CalibrationProfileStoreLoadStatus.Success =>
                "已读取本机校准档案；只会应用与当前完整设备链精确匹配的档案。",
            _ => "本机校准档案状态未知；当前不会假定已校准。"
        };

    /// <summary>
    /// The four draft properties normalize null to an empty string, so the fields never hold null.
    /// Editing any of them clears a stale input error through SetReferenceDraft.
    /// </summary>
    public string ReferenceLevelDbaText
    {
        get => _referenceLevelDbaText;
        set => SetReferenceDraft(ref _referenceLevelDbaText, value ?? string.Empty);
    }

    public string ReferenceSource
    {
        get => _referenceSource;
        set => SetReferenceDraft(ref _referenceSource, value ?? string.Empty);
    }

    public string EnvironmentDescription
    {
        get => _environmentDescription;
        set => SetReferenceDraft(ref _environmentDescription, value ?? string.Empty);
    }

    public string Note
    {
        get => _note;
        set => SetReferenceDraft(ref _note, value ?? string.Empty);
    }

    /// <summary>
    /// Needs only a device and reference eligibility. A ready observation is not required, so
    /// TryCreateReferenceRequest can still refuse the save later.
    /// </summary>
    public bool CanAttemptReferenceSave =>
        _activeDevice is not null && _referenceEligibility?.IsAvailable == true;

    public string ReferenceObservationText =>
        _referenceObservation?.UserVisibleMessage ??
        "等待当前设备的实际 A 计权 dBFS 稳定窗口；不会从显示 dBA 值推导校准输入。";

    public bool HasReadyReferenceObservation => _referenceObservation?.IsReady == true;

    public string ReferenceInputErrorText => _referenceInputErrorText;
    public bool HasReferenceInputError => !string.IsNullOrWhiteSpace(_referenceInputErrorText);
    public string ReferenceSaveStatusText => _referenceSaveStatusText;

    /// <summary>
    /// Only records the result and refreshes every bound property. It does not change the active
    /// resolution, so an uncalibrated resolution stays as it is.
    /// </summary>
    public void ApplyProfileStoreLoadResult(CalibrationProfileStoreLoadResult result)
    {
        ArgumentNullException.ThrowIfNull(result);
        _storeLoadResult = result;
        NotifyStateChanged();
    }

    public void ApplyActiveDevice(
        AudioDeviceSnapshot device,
        CalibrationProfileResolution resolution)
    {
        ArgumentNullException.ThrowIfNull(device);
        ArgumentNullException.ThrowIfNull(resolution);

        // Counts as a change only when a previous device existed and its fingerprint differs. The
        // first device, including the first after ClearActiveDevice, and a re-apply with the same
        // fingerprint keep the current observation and messages.
        var deviceChanged = _activeDevice is not null &&
                            _activeDevice.Fingerprint != device.Fingerprint;
        _activeDevice = device;
        _activeResolution = resolution;
        // Both eligibilities are recomputed on every call, even when the fingerprint is unchanged,
        // because gain, processing or format may differ within the same snapshot type.
        _automaticEligibility =
            CalibrationProfileEligibility.EvaluateAutomaticDeviceChain(device);
        _referenceEligibility =
            CalibrationProfileEligibility.EvaluateReferenceDeviceChain(device);
        if (deviceChanged)
        {
            _referenceObservation = null;
            _referenceInputErrorText = string.Empty;
            _referenceSaveStatusText =
                "设备处理链已变化；已清除先前稳定窗口并停止沿用旧档案，当前保持未校准，直到为当前精确链重新解析档案。";
            _automaticCalibrationStatusText =
                "自动校准：设备处理链已变化；旧输入尝试 generation 的后台结果不会应用到当前配置。";
        }

        NotifyStateChanged();
    }

    public void ClearActiveDevice()
    {
        _activeDevice = null;
        _activeResolution = null;
        _automaticEligibility = null;
        _referenceEligibility = null;
        _referenceObservation = null;
        _referenceInputErrorText = string.Empty;
        _referenceSaveStatusText = string.Empty;
        _automaticCalibrationStatusText =
            "自动校准：等待新主收音设备的首个真实音频格式配置发布；不会沿用旧设备结果。";
        NotifyStateChanged();
    }

    /// <summary>
    /// Silently ignores observations when there is no device or the fingerprint differs, so a late
    /// sample from a previous chain cannot replace the current one. Only the two
    /// observation-derived properties are raised.
    /// </summary>
    public void ApplyReferenceObservation(ReferenceCalibrationObservationSnapshot observation)
    {
        ArgumentNullException.ThrowIfNull(observation);
        if (_activeDevice is null ||
            observation.DeviceChainFingerprint != _activeDevice.Fingerprint)
        {
            return;
        }

        _referenceObservation = observation;
        OnPropertyChanged(nameof(ReferenceObservationText));
        OnPropertyChanged(nameof(HasReadyReferenceObservation));
    }

    /// <summary>
    /// The checks run in a fixed order (device present, reference eligibility, fingerprint, UTC
    /// offset, coverage, parsed level, validator), and the first failure sets the error text and
    /// returns false with a null request. On success the error is cleared, but the save status is
    /// left unchanged.
    /// </summary>
    public bool TryCreateReferenceRequest(
        ReferenceCalibrationLiveObservation observation,
        DateTimeOffset establishedAtUtc,
        out ReferenceCalibrationRequest? request)
    {
        ArgumentNullException.ThrowIfNull(observation);
        request = null;

        if (_activeDevice is null)
        {
            ReportReferenceInputError("尚未连接实际录音设备，不能保存参考校准档案。");
            return false;
        }

        if (_referenceEligibility?.IsAvailable != true)
        {
            ReportReferenceInputError("当前设备处理链不具备参考校准资格；不会保存或覆盖本机档案。");
            return false;
        }

        if (observation.DeviceChainFingerprint != _activeDevice.Fingerprint)
        {
            ReportReferenceInputError(
                "实际 A 计权 dBFS 观测属于另一条设备链，已拒绝保存。请等待当前设备重新收集稳定窗口。");
            return false;
        }

        // An instant given with a +08:00 offset is rejected even though it names the same moment
        // as its UTC form. Only a zero offset passes.
        if (establishedAtUtc.Offset != TimeSpan.Zero)
        {
            ReportReferenceInputError("校准时间必须是当前 UTC 时刻；不会把带本地偏移的时间用于参考校准。");
            return false;
        }

        // Coverage must exist and be current at establishedAtUtc for at least the validator's
        // minimum averaging window and within the buffer's maximum observation age. Both limits
        // come from those types, not from this class.
        var coverage = observation.Coverage;
        if (coverage is null ||
            !coverage.IsCurrentAtUtc(
                establishedAtUtc,
                ReferenceCalibrationInputValidator.MinimumAveragingWindow,
                ReferenceCalibrationObservationBuffer.MaximumObservationAge))
        {
            ReportReferenceInputError(
                "实际 A 计权 dBFS 观测必须携带同一时钟的完整至少 5 秒 UTC/单调时间覆盖，且结束时间不得在未来并须在 2 秒内；请重新收集稳定窗口。");
            return false;
        }

        if (!TryParseReferenceLevel(out var referenceLevelDba))
        {
            ReportReferenceInputError("参考读数必须是有限的 A 计权 dBA 数值。");
            return false;
        }

        // The request is built before validation because the validator works on the request object
        // itself. The out value is reset to null on failure, so callers never receive an invalid
        // request.
        request = new ReferenceCalibrationRequest(
            referenceLevelDba,
            observation.ObservedAWeightedDbfs,
            ReferenceCalibrationWeighting.AWeighted,
            observation.AveragingWindow,
            establishedAtUtc,
            ReferenceSource,
            EnvironmentDescription,
            Note);

        var validation = ReferenceCalibrationInputValidator.Validate(request);
        if (!validation.IsValid)
        {
            request = null;
            ReportReferenceInputError(validation.UserVisibleMessage);
            return false;
        }

        _referenceInputErrorText = string.Empty;
        OnPropertyChanged(nameof(ReferenceInputErrorText));
        OnPropertyChanged(nameof(HasReferenceInputError));
        return true;
    }

    /// <summary>
    /// First checks coverage against the clock itself, then reads clock.UtcNow and delegates, where
    /// coverage is checked again against that timestamp. Each path uses its own error text, so the
    /// message tells which check failed.
    /// </summary>
    public bool TryCreateReferenceRequest(
        ReferenceCalibrationLiveObservation observation,
        IClock clock,
        out ReferenceCalibrationRequest? request)
    {
        ArgumentNullException.ThrowIfNull(observation);
        ArgumentNullException.ThrowIfNull(clock);
        request = null;

        var coverage = observation.Coverage;
        if (coverage is null ||
            !coverage.IsCurrentAt(
                clock,
                ReferenceCalibrationInputValidator.MinimumAveragingWindow,
                ReferenceCalibrationObservationBuffer.MaximumObservationAge))
        {
            ReportReferenceInputError(
                "实际 A 计权 dBFS 观测缺少当前同一单调时钟覆盖、已过期或时间在未来；" +
                "不会保存参考校准档案。");
            return false;
        }

        return TryCreateReferenceRequest(observation, clock.UtcNow, out request);
    }

    /// <summary>
    /// On success only the error is cleared and the saved message is shown. On failure the result's
    /// own message is preferred, and DescribeSaveFailure is used only when that message is null.
    /// </summary>
    public void ApplyReferenceSaveResult(CalibrationProfileSaveResult result)
    {
        ArgumentNullException.ThrowIfNull(result);
        if (result.IsSaved)
        {
            _referenceInputErrorText = string.Empty;
            _referenceSaveStatusText =
                "参考校准档案已安全写入本机；仅在当前精确设备链的采集配置刷新后使用，且不构成计量级声明。";
        }
        else
        {
            _referenceInputErrorText = result.UserVisibleMessage ?? DescribeSaveFailure(result.Status);
            _referenceSaveStatusText = "未保存新的参考校准档案；原有本机档案未被覆盖。";
        }

        OnPropertyChanged(nameof(ReferenceInputErrorText));
        OnPropertyChanged(nameof(HasReferenceInputError));
        OnPropertyChanged(nameof(ReferenceSaveStatusText));
    }

    /// <summary>
    /// Blank or null messages throw. The trimmed message becomes the error, and the save status
    /// states that the existing profile was not overwritten.
    /// </summary>
    public void ReportReferenceSaveBlocked(string message)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(message);
        _referenceInputErrorText = message.Trim();
        _referenceSaveStatusText = "未保存新的参考校准档案；原有本机档案未被覆盖。";
        OnPropertyChanged(nameof(ReferenceInputErrorText));
        OnPropertyChanged(nameof(HasReferenceInputError));
        OnPropertyChanged(nameof(ReferenceSaveStatusText));
    }

    /// <summary>
    /// Used after the profile was written but the audit record was not. The status text still says
    /// the profile exists, so it differs from the blocked case.
    /// </summary>
    public void ReportReferenceAuditFailure(string message)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(message);
        _referenceInputErrorText = message.Trim();
        _referenceSaveStatusText =
            "参考校准档案已写入本机，但本次校准变更审计未写入；不能显示为已审计操作。";
        OnPropertyChanged(nameof(ReferenceInputErrorText));
        OnPropertyChanged(nameof(HasReferenceInputError));
        OnPropertyChanged(nameof(ReferenceSaveStatusText));
    }

    /// <summary>
    /// Covers a save that finished after the device chain changed. The audit flag picks one of two
    /// text pairs, and neither touches _activeResolution, so the current chain stays uncalibrated.
    /// </summary>
    public void ReportReferenceSaveDeferredAfterDeviceChange(bool auditWritten)
    {
        _referenceInputErrorText = auditWritten
            ? "参考校准档案已写入原设备链，但当前设备或处理链在保存期间变化；当前链保持未校准，未将旧档案应用到新设备。"
            : "参考校准档案已写入原设备链，但校准变更审计未写入，且当前设备或处理链在保存期间变化；当前链保持未校准。";
        _referenceSaveStatusText = auditWritten
            ? "档案仅保留给原精确设备链；请等待当前设备重新解析并收集新的稳定窗口。"
            : "档案仅保留给原精确设备链，但本次不可显示为已审计操作；当前链未应用旧档案。";
        OnPropertyChanged(nameof(ReferenceInputErrorText));
        OnPropertyChanged(nameof(HasReferenceInputError));
        OnPropertyChanged(nameof(ReferenceSaveStatusText));
    }

    public void ReportAutomaticCalibrationStatus(string message)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(message);
        _automaticCalibrationStatusText = message.Trim();
        OnPropertyChanged(nameof(AutomaticCalibrationStatusText));
    }

    /// <summary>
    /// CallerMemberName passes the name of the calling property. When SetProperty reports no
    /// change, the error is kept, so setting the same text again does not hide an existing error.
    /// </summary>
    private void SetReferenceDraft(
        ref string field,
        string value,
        [CallerMemberName] string? propertyName = null)
    {
        if (!SetProperty(ref field, value, propertyName))
        {
            return;
        }

        if (!string.IsNullOrWhiteSpace(_referenceInputErrorText))
        {
            _referenceInputErrorText = string.Empty;
            OnPropertyChanged(nameof(ReferenceInputErrorText));
            OnPropertyChanged(nameof(HasReferenceInputError));
        }
    }

    private void ReportReferenceInputError(string message)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(message);
        _referenceInputErrorText = message.Trim();
        OnPropertyChanged(nameof(ReferenceInputErrorText));
        OnPropertyChanged(nameof(HasReferenceInputError));
    }

    /// <summary>
    /// Tries the current culture first, then the invariant culture. Under a comma-decimal culture
    /// "94,5" parses as 94.5 on the first try, and "94.5" fails there because Float does not allow
    /// group separators, then parses on the invariant try. Float also accepts the culture's NaN and
    /// infinity symbols, so a true result alone does not mean the number is finite.
    /// </summary>
    private bool TryParseReferenceLevel(out double referenceLevelDba)
    {
        var text = ReferenceLevelDbaText.Trim();
        return double.TryParse(
                   text,
                   NumberStyles.Float,
                   CultureInfo.CurrentCulture,
                   out referenceLevelDba) ||
               double.TryParse(
                   text,
                   NumberStyles.Float,
                   CultureInfo.InvariantCulture,
                   out referenceLevelDba);
    }

    /// <summary>
    /// Every derived property reads the shared fields, so any state change raises all of them, not
    /// just the ones that changed.
    /// </summary>
    private void NotifyStateChanged()
    {
        OnPropertyChanged(nameof(HasActiveDevice));
        OnPropertyChanged(nameof(ActiveDeviceText));
        OnPropertyChanged(nameof(ProcessingStateText));
        OnPropertyChanged(nameof(AutomaticEligibilityText));
        OnPropertyChanged(nameof(AutomaticCalibrationStatusText));
        OnPropertyChanged(nameof(ReferenceEligibilityText));
        OnPropertyChanged(nameof(ActiveCalibrationText));
        OnPropertyChanged(nameof(ProfileStoreStatusText));
        OnPropertyChanged(nameof(CanAttemptReferenceSave));
        OnPropertyChanged(nameof(ReferenceObservationText));
        OnPropertyChanged(nameof(HasReadyReferenceObservation));
        OnPropertyChanged(nameof(ReferenceInputErrorText));
        OnPropertyChanged(nameof(HasReferenceInputError));
        OnPropertyChanged(nameof(ReferenceSaveStatusText));
    }

    /// <summary>
    /// Even when the chain check passes, missing sensitivity metadata turns the text into a
    /// failure. When the check fails, the sensitivity note is appended only if the metadata is also
    /// missing. This affects the text only, not CanAttemptReferenceSave.
    /// </summary>
    private static string DescribeAutomaticEligibility(
        CalibrationProfileAvailability? availability,
        AudioDeviceSnapshot? device)
    {
        if (availability is null)
        {
            return "自动校准资格：等待实际录音设备。";
        }

        if (!availability.IsAvailable)
        {
            var sensitivity = device?.SensitivityInDbfs2 is null
                ? "同时当前 Windows 端点未提供真实、有限的麦克风灵敏度元数据；不会从设备类型或显示 dBA 值推断自动校准。"
                : string.Empty;
            return $"自动校准资格：不通过。{DescribeUnavailableReason(availability.Reason)}{sensitivity}";
        }

        return device?.SensitivityInDbfs2 is not null
            ? "自动校准资格：当前设备满足严格链路条件；仍必须有已验证、版本化且精确绑定的本机自动档案，软件不会用通用设备估算替代。"
            : "自动校准资格：不通过。当前 Windows 端点未提供真实、有限的麦克风灵敏度元数据；不会从设备类型或显示 dBA 值推断自动校准。";
    }

    private static string DescribeReferenceEligibility(CalibrationProfileAvailability? availability)
    {
        if (availability is null)
        {
            return "参考校准资格：等待实际录音设备。";
        }

        if (!availability.IsAvailable)
        {
            return $"参考校准资格：不通过。{DescribeUnavailableReason(availability.Reason)}";
        }

        // Computed on every call but used only when HasLimitations is true. Otherwise the fixed
        // no-limitation sentence is returned.
        var limitationText = DescribeLimitations(availability.Limitations);
        return availability.HasLimitations
            ? $"参考校准资格：可保存精确设备链档案，但{limitationText}；该限制会保留在状态中，不能作为计量级或无条件“已校准”声明。"
            : "参考校准资格：当前物理设备链可进入用户确认流程；仍需并排 A 计权参考设备和稳定声场，且不构成计量级声明。";
    }

    private static string DescribeActiveCalibration(CalibrationProfileResolution? resolution)
    {
        if (resolution is null)
        {
            return "当前采集配置：等待实际录音设备；不会假定已校准。";
        }

        // A resolution counts as calibrated only if IsCalibrated is true and a record exists. A
        // DeviceChainChanged reason gets its own sentence in place of the generic reason text.
        if (!resolution.IsCalibrated || resolution.Calibration.Record is null)
        {
            return resolution.Availability.Reason == CalibrationProfileAvailabilityReason.DeviceChainChanged
                ? "当前采集配置：设备处理链已变化，原档案已失效，已恢复未校准（±5 dB 显示范围）。"
                : $"当前采集配置：未校准（±5 dB 显示范围）。{DescribeUnavailableReason(resolution.Availability.Reason)}";
        }

        var limitationText = DescribeLimitations(resolution.Availability.Limitations);
        // The ReferenceVerified arm with the limitations guard comes before the plain
        // ReferenceVerified arm, so a profile with limitations always shows them. Any other status
        // falls to the unknown default.
        return resolution.Calibration.Record.Status switch
        {
            CalibrationStatus.AutomaticVerified =>
                "当前采集配置：使用精确设备链的自动校准档案；这不是法定、专业或计量认证结论。",
            CalibrationStatus.ReferenceVerified when resolution.Availability.HasLimitations =>
                $"当前采集配置：使用参考校准档案，但{limitationText}；结果仅限该设备链，不构成计量级声明。",
            CalibrationStatus.ReferenceVerified =>
                "当前采集配置：使用参考校准档案，仅限当前精确设备链与保存时的用户确认条件；不构成计量级声明。",
            _ => "当前采集配置：校准状态未知；不会显示为已校准。"
        };
    }

    /// <summary>
    /// None maps to an empty string, so callers that concatenate the reason add nothing for it.
    /// Values not listed fall to the unknown-state sentence.
    /// </summary>
    private static string DescribeUnavailableReason(
        CalibrationProfileAvailabilityReason reason) =>
        reason switch
        {
            CalibrationProfileAvailabilityReason.Missing =>
                "当前设备没有精确匹配的本机档案。",
            CalibrationProfileAvailabilityReason.Invalid =>
                "本机档案无效或版本不受支持。",
            CalibrationProfileAvailabilityReason.StoreReadFailed =>
                "无法读取本机档案。",
            CalibrationProfileAvailabilityReason.DeviceChainChanged =>
                "设备、输入音量、处理、格式或灵敏度等链路状态与档案不再一致。",
            CalibrationProfileAvailabilityReason.InputGainUnavailable =>
                "Windows 输入音量状态不可观察。",
            CalibrationProfileAvailabilityReason.ProcessingNotBypassed =>
                "音频增强已启用或未满足该流程的关闭条件。",
            CalibrationProfileAvailabilityReason.RawCaptureNotActive =>
                "原始采集未处于已启用状态。",
            CalibrationProfileAvailabilityReason.BluetoothCapturePath =>
                "蓝牙采集路径可能包含通信处理或自动增益。",
            CalibrationProfileAvailabilityReason.SampleRateTooLow =>
                "采样率为 8 kHz 或更低。",
            CalibrationProfileAvailabilityReason.VirtualCapturePath =>
                "当前是虚拟录音端点。",
            CalibrationProfileAvailabilityReason.PhysicalCaptureUnclassified =>
                "当前录音端点类型未知，自动校准不会将其视为物理麦克风链。",
            CalibrationProfileAvailabilityReason.SensitivityMetadataUnavailableOrChanged =>
                "Windows 灵敏度元数据已缺失或发生变化。",
            CalibrationProfileAvailabilityReason.SensitivityMetadataOutsideSupportedRange =>
                "Windows 灵敏度元数据不在可接受的物理范围内。",
            CalibrationProfileAvailabilityReason.ProfileFormatUnsupported =>
                "档案格式不受当前版本支持。",
            CalibrationProfileAvailabilityReason.None => string.Empty,
            _ => "当前资格状态未知。"
        };

    /// <summary>
    /// Treats the value as flags and checks each known bit on its own. With both bits set, the two
    /// phrases are joined with "；". With neither set, it returns the no-known-limitation phrase.
    /// </summary>
    private static string DescribeLimitations(CalibrationProfileLimitation limitations)
    {
        var parts = new List<string>();
        if ((limitations & CalibrationProfileLimitation.EnhancementsNotConfirmedDisabled) != 0)
        {
            parts.Add("Windows 未确认音频增强已关闭");
        }

        if ((limitations & CalibrationProfileLimitation.RawCaptureNotConfirmedActive) != 0)
        {
            parts.Add("Windows 未确认原始采集已启用");
        }

        return parts.Count == 0
            ? "没有已知处理限制"
            : string.Join("；", parts);
    }

    /// <summary>
    /// Off, On and Unknown each have their own text, and the default arm covers any other enum
    /// value.
    /// </summary>
    private static string DescribeEnhancements(DeviceProcessingState state) =>
        state switch
        {
            DeviceProcessingState.Off => "已报告关闭",
            DeviceProcessingState.On => "已报告启用（拒绝校准）",
            DeviceProcessingState.Unknown => "未知（参考校准将保留限制）",
            _ => "未知"
        };

    private static string DescribeRawCapture(RawCaptureState state) =>
        state switch
        {
            RawCaptureState.Enabled => "已报告启用",
            RawCaptureState.NotSupported => "当前端点不支持（参考校准将保留限制）",
            RawCaptureState.RequestedButNotConfirmed =>
                "已请求但未确认已启用（参考校准将保留限制）",
            RawCaptureState.Unknown => "未知（参考校准将保留限制）",
            _ => "未知"
        };

    private static string DescribeDeviceKind(AudioDeviceKind kind) =>
        kind switch
        {
            AudioDeviceKind.Bluetooth => "蓝牙（拒绝校准）",
            AudioDeviceKind.Virtual => "虚拟端点（拒绝校准）",
            AudioDeviceKind.BuiltInMicrophone => "内置物理设备",
            AudioDeviceKind.UsbMicrophone => "USB 物理设备",
            AudioDeviceKind.WiredMicrophone => "模拟物理设备",
            _ => "未知设备类型"
        };

    /// <summary>
    /// Reached only when a save failed and the result carried no message. Success maps to an empty
    /// string, and statuses not listed fall to a generic not-saved sentence.
    /// </summary>
    private static string DescribeSaveFailure(CalibrationProfileSaveStatus status) =>
        status switch
        {
            CalibrationProfileSaveStatus.InvalidRequest => "参考校准输入不完整或不在支持范围内。",
            CalibrationProfileSaveStatus.Unavailable => "当前设备链不具备参考校准资格。",
            CalibrationProfileSaveStatus.Invalid => "本机档案无法验证；为保留原文件，本次不会覆盖。",
            CalibrationProfileSaveStatus.Unreadable => "无法读取本机档案；本次不会写入新的档案。",
            CalibrationProfileSaveStatus.PersistenceFailed => "无法安全写入本机档案；原有档案未被覆盖。",
            CalibrationProfileSaveStatus.Success => string.Empty,
            _ => "参考校准档案未保存。"
        };
}
