/*
 * Reads the local profile store to pick the profile that applies to a device snapshot, and appends
 * new reference or automatic profiles to that store. Resolve maps store load statuses to an
 * uncalibrated state or, when profiles are loaded, tries those sharing the device fingerprint in
 * priority order and returns the first one CalibrationProfileEligibility accepts. Both save paths
 * check inputs and device eligibility before taking a process-wide lock, then reload the store,
 * add the new profile to the end of the full list and save that whole list. I/O, access and
 * security exceptions during saves become result statuses with user-visible messages.
 */
using ValdeNo.Core.Devices;

namespace ValdeNo.Application.Calibration;

/// <summary>
/// Resolves, saves, and invalidates local calibration profiles for one current device snapshot.
/// </summary>
public sealed class CalibrationProfileService
{
    /// <summary>
    /// Static, so every service instance in the process shares it; it serializes the
    /// load-append-save sequence so two saves cannot both read the same list and have one overwrite
    /// the other's addition. It does not coordinate across processes.
    /// </summary>
    private static readonly object MutationGate = new();

    private readonly ICalibrationProfileStore _store;

    public CalibrationProfileService(ICalibrationProfileStore store)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
    }

    /// <summary>
    /// Unlike the save paths, this does not catch exceptions from Load; only a returned Error
    /// status maps to StoreReadFailed. Every non-Loaded status yields an uncalibrated resolution
    /// whose reason describes the store state.
    /// </summary>
    public CalibrationProfileResolution Resolve(AudioDeviceSnapshot device)
    {
        ArgumentNullException.ThrowIfNull(device);

        var loadResult = _store.Load();
        return loadResult.Status switch
        {
            CalibrationProfileStoreLoadStatus.NotFound => Uncalibrated(
                CalibrationProfileAvailability.Unavailable(
                    CalibrationProfileAvailabilityReason.ProfileNotFound)),
            CalibrationProfileStoreLoadStatus.InvalidOrUnsupported => Uncalibrated(
                CalibrationProfileAvailability.Unavailable(
                    CalibrationProfileAvailabilityReason.StoreInvalidOrUnsupported)),
            CalibrationProfileStoreLoadStatus.Error => Uncalibrated(
                CalibrationProfileAvailability.Unavailable(
                    CalibrationProfileAvailabilityReason.StoreReadFailed)),
            CalibrationProfileStoreLoadStatus.Loaded => ResolveLoaded(loadResult.Profiles, device),
            _ => throw new InvalidOperationException("Unknown calibration-profile store status.")
        };
    }

    public CalibrationProfileSaveResult SaveReference(
        AudioDeviceSnapshot device,
        ReferenceCalibrationRequest request)
    {
        ArgumentNullException.ThrowIfNull(device);
        ArgumentNullException.ThrowIfNull(request);

        // Input validation runs before the device check, so a request with bad values reports
        // InvalidReferenceInput even on an ineligible device.
        if (!ReferenceCalibrationInputValidator.TryCreate(
                request,
                out var validatedInput,
                out var validationResult))
        {
            return new CalibrationProfileSaveResult(
                CalibrationProfileSaveStatus.InvalidReferenceInput,
                Profile: null,
                Availability: null,
                ReferenceValidation: validationResult,
                validationResult.UserVisibleMessage!);
        }

        // An eligible result may carry limitation flags; that availability is kept in the save
        // result alongside the successful validation result.
        var availability = CalibrationProfileEligibility.EvaluateReferenceDeviceChain(device);
        if (!availability.IsAvailable)
        {
            return new CalibrationProfileSaveResult(
                CalibrationProfileSaveStatus.DeviceIneligible,
                Profile: null,
                Availability: availability,
                ReferenceValidation: validationResult,
                DescribeDeviceIneligibility(availability.Reason));
        }

        // The profile is built outside the lock; only the store read and write are serialized.
        var profile = CalibrationProfile.CreateReference(device, validatedInput!);

        lock (MutationGate)
        {
            return Append(profile, availability, validationResult);
        }
    }

    public CalibrationProfileSaveResult SaveAutomatic(
        AudioDeviceSnapshot device,
        AutomaticCalibrationProfileDefinition definition)
    {
        ArgumentNullException.ThrowIfNull(device);
        ArgumentNullException.ThrowIfNull(definition);

        // Eligibility goes through EvaluateAutomatic, so the definition's profile must also match
        // the snapshot's fingerprint and sensitivity, not just pass the device-chain checks.
        var profile = CalibrationProfile.CreateAutomatic(definition);
        var availability = CalibrationProfileEligibility.EvaluateAutomatic(profile, device);
        if (!availability.IsAvailable)
        {
            return new CalibrationProfileSaveResult(
                CalibrationProfileSaveStatus.DeviceIneligible,
                Profile: null,
                Availability: availability,
                ReferenceValidation: null,
                DescribeDeviceIneligibility(availability.Reason));
        }

        lock (MutationGate)
        {
            return AppendAutomaticIfNoCurrentProfile(profile, device, availability);
        }
    }

    private static CalibrationProfileResolution ResolveLoaded(
        IReadOnlyList<CalibrationProfile> profiles,
        AudioDeviceSnapshot device)
    {
        ArgumentNullException.ThrowIfNull(profiles);

        // Only profiles with the snapshot's exact fingerprint are tried, Reference status first
        // (true sorts above false when descending), then newest EstablishedAtUtc, then ascending
        // Id as a stable tie-break. For example, an older reference profile is tried before a
        // newer automatic one.
        var candidates = profiles
            .Where(profile => profile.DeviceChainFingerprint == device.Fingerprint)
            .OrderByDescending(profile => profile.Record.Status == ValdeNo.Core.Calibration.CalibrationStatus
                .Reference)
            .ThenByDescending(profile => profile.Record.EstablishedAtUtc)
            .ThenBy(profile => profile.Id)
            .ToArray();

        // If no candidate is usable, the reason reported comes from the highest-priority
        // candidate, not the last one tried.
        CalibrationProfileAvailability? firstUnavailable = null;
        foreach (var profile in candidates)
        {
            var availability = CalibrationProfileEligibility.Evaluate(profile, device);
            if (availability.IsAvailable)
            {
                return new CalibrationProfileResolution(
                    ValdeNo.Core.Calibration.CalibrationState.From(profile.Record),
                    profile,
                    availability);
            }

            firstUnavailable ??= availability;
        }

        if (firstUnavailable is not null)
        {
            return Uncalibrated(firstUnavailable);
        }

        // Reached only when no profile shares the fingerprint, so any profile whose device binding
        // refers to this device must have a different fingerprint; that case reports
        // DeviceChainChanged, otherwise ProfileNotFound.
        var hasDifferentFingerprint = profiles.Any(profile => profile.DeviceBinding.RefersToSameDevice(device));
        return Uncalibrated(CalibrationProfileAvailability.Unavailable(
            hasDifferentFingerprint
                ? CalibrationProfileAvailabilityReason.DeviceChainChanged
                : CalibrationProfileAvailabilityReason.ProfileNotFound));
    }

    private CalibrationProfileSaveResult Append(
        CalibrationProfile profile,
        CalibrationProfileAvailability availability,
        ReferenceCalibrationValidationResult referenceValidation)
    {
        // TryLoadForMutation returns null exactly when it sets loadFailure, so the non-null
        // assertion below holds.
        var loaded = TryLoadForMutation(availability, referenceValidation, out var loadFailure);
        if (loadFailure is not null)
        {
            return loadFailure;
        }

        return AppendLoaded(loaded!, profile, availability, referenceValidation);
    }

    /// <summary>
    /// Reloads under the lock and, if the stored profiles already resolve to a calibrated state for
    /// this device (possibly a reference profile, since those rank first), returns AlreadyCurrent
    /// with that profile instead of writing. A NotFound, InvalidOrUnsupported or Error load falls
    /// through to AppendLoaded, which writes or reports exactly as for reference saves.
    /// </summary>
    private CalibrationProfileSaveResult AppendAutomaticIfNoCurrentProfile(
        CalibrationProfile profile,
        AudioDeviceSnapshot device,
        CalibrationProfileAvailability availability)
    {
        var loaded = TryLoadForMutation(availability, referenceValidation: null, out var loadFailure);
        if (loadFailure is not null)
        {
            return loadFailure;
        }

        if (loaded!.Status == CalibrationProfileStoreLoadStatus.Loaded)
        {
            var resolution = ResolveLoaded(loaded.Profiles!, device);
            if (resolution.IsCalibrated)
            {
                return new CalibrationProfileSaveResult(
                    CalibrationProfileSaveStatus.AlreadyCurrent,
                    resolution.Profile,
                    resolution.Availability,
                    ReferenceValidation: null,
                    "当前精确设备链已有可用的本机校准档案；不会重复写入自动校准档案。");
            }
        }

        return AppendLoaded(loaded, profile, availability, referenceValidation: null);
    }

    private CalibrationProfileStoreLoadResult? TryLoadForMutation(
        CalibrationProfileAvailability availability,
        ReferenceCalibrationValidationResult? referenceValidation,
        out CalibrationProfileSaveResult? loadFailure)
    {
        // Only I/O, access and security exceptions become a StoreReadFailed save result; other
        // exception types propagate to the caller.
        try
        {
            loadFailure = null;
            return _store.Load();
        }
        catch (Exception exception) when (exception is IOException
            or UnauthorizedAccessException
            or System.Security.SecurityException)
        {
            loadFailure = new CalibrationProfileSaveResult(
                CalibrationProfileSaveStatus.StoreReadFailed,
                Profile: null,
                availability,
                referenceValidation,
                DescribeStoreFailure("读取本机校准档案", exception));
            return null;
        }
    }

    private CalibrationProfileSaveResult AppendLoaded(
        CalibrationProfileStoreLoadResult loaded,
        CalibrationProfile profile,
        CalibrationProfileAvailability availability,
        ReferenceCalibrationValidationResult? referenceValidation)
    {
        // The new profile always goes last in the list, which Commit relies on when it reports
        // profiles.Last() as the saved profile. Invalid or unreadable stores are never written
        // over: those statuses return without saving, using the store's own message when it
        // supplies one.
        return loaded.Status switch
        {
            CalibrationProfileStoreLoadStatus.NotFound => Commit(
                [profile],
                availability,
                referenceValidation),
            CalibrationProfileStoreLoadStatus.Loaded => Commit(
                [.. loaded.Profiles!, profile],
                availability,
                referenceValidation),
            CalibrationProfileStoreLoadStatus.InvalidOrUnsupported => new CalibrationProfileSaveResult(
                CalibrationProfileSaveStatus.StoreInvalidOrUnsupported,
                Profile: null,
                availability,
                referenceValidation,
                loaded.UserVisibleMessage ?? "本机校准档案无法验证；为保留原文件，本次不会覆盖或写入新的校准档案。"),
            CalibrationProfileStoreLoadStatus.Error => new CalibrationProfileSaveResult(
                CalibrationProfileSaveStatus.StoreReadFailed,
                Profile: null,
                availability,
                referenceValidation,
                loaded.UserVisibleMessage ?? "无法读取本机校准档案，本次不会写入新的校准档案。"),
            _ => throw new InvalidOperationException("Unknown calibration-profile store status.")
        };
    }

    private CalibrationProfileSaveResult Commit(
        IReadOnlyCollection<CalibrationProfile> profiles,
        CalibrationProfileAvailability availability,
        ReferenceCalibrationValidationResult? referenceValidation)
    {
        try
        {
            // Save receives the complete list, existing profiles plus the new one, not just the
            // addition.
            _store.Save(profiles);
            var appended = profiles.Last();
            return new CalibrationProfileSaveResult(
                CalibrationProfileSaveStatus.Saved,
                appended,
                availability,
                referenceValidation,
                null);
        }
        catch (Exception exception) when (exception is IOException
            or UnauthorizedAccessException
            or System.Security.SecurityException)
        {
            return new CalibrationProfileSaveResult(
                CalibrationProfileSaveStatus.StoreWriteFailed,
                Profile: null,
                availability,
                referenceValidation,
                DescribeStoreFailure("保存本机校准档案", exception));
        }
    }

    private static CalibrationProfileResolution Uncalibrated(CalibrationProfileAvailability availability)
    {
        // The resolution's state takes its invalidation reason from the availability, and no
        // profile is attached.
        return new CalibrationProfileResolution(
            ValdeNo.Core.Calibration.CalibrationState.Uncalibrated(availability.MonitoringInvalidationReason),
            Profile: null,
            availability);
    }

    /// <summary>
    /// Only called with unavailable results, so Available throws; any reason without a case here
    /// also throws.
    /// </summary>
    private static string DescribeDeviceIneligibility(CalibrationProfileAvailabilityReason reason)
    {
        return reason switch
        {
            CalibrationProfileAvailabilityReason.InputGainUnavailable =>
                "当前输入音量状态不可确认，不能标记为已校准。",
            CalibrationProfileAvailabilityReason.EnhancementsNotDisabled =>
                "当前音频增强未确认关闭，不能标记为已校准。",
            CalibrationProfileAvailabilityReason.RawCaptureNotActive =>
                "当前 RAW 采集未生效，不能标记为已校准。",
            CalibrationProfileAvailabilityReason.BluetoothCapturePath =>
                "蓝牙通信采集链可能包含自动增益或处理，当前不能标记为已校准。",
            CalibrationProfileAvailabilityReason.SampleRateTooLow =>
                "8 kHz 或更低的采集链不能标记为已校准。",
            CalibrationProfileAvailabilityReason.VirtualCapturePath =>
                "虚拟录音端点不能标记为已校准。",
            CalibrationProfileAvailabilityReason.UnknownCapturePath =>
                "当前录音端点类型未知，自动校准不会把它当作物理麦克风链。",
            CalibrationProfileAvailabilityReason.SensitivityMetadataOutsideSupportedRange =>
                "Windows 麦克风灵敏度元数据不在可接受的物理范围内，不能用于自动校准。",
            CalibrationProfileAvailabilityReason.DeviceChainChanged =>
                "设备链已变化，原校准档案不能继续使用。",
            CalibrationProfileAvailabilityReason.SensitivityMetadataUnavailableOrChanged =>
                "Windows 麦克风灵敏度元数据已缺失或变化，自动校准档案不能继续使用。",
            CalibrationProfileAvailabilityReason.ProfileFormatUnsupported =>
                "本机校准档案版本不受当前软件支持。",
            CalibrationProfileAvailabilityReason.ProfileNotFound =>
                "当前设备没有可用的本机校准档案。",
            CalibrationProfileAvailabilityReason.StoreInvalidOrUnsupported =>
                "本机校准档案无效或版本不受支持。",
            CalibrationProfileAvailabilityReason.StoreReadFailed =>
                "无法读取本机校准档案。",
            CalibrationProfileAvailabilityReason.Available =>
                throw new ArgumentOutOfRangeException(nameof(reason), reason, "An available profile does not have an ineligibility message."),
            _ => throw new ArgumentOutOfRangeException(nameof(reason), reason, "Unknown calibration-profile availability reason.")
        };
    }

    private static string DescribeStoreFailure(string action, Exception exception)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(action);
        ArgumentNullException.ThrowIfNull(exception);

        // Falls back to the exception's type name when its message is blank, so an IOException
        // with an empty message gives IOException as the detail; a non-blank message is trimmed
        // before insertion.
        var detail = string.IsNullOrWhiteSpace(exception.Message)
            ? exception.GetType().Name
            : exception.Message.Trim();
        return $"无法{action}：{detail}。当前将保持未校准状态。";
    }
}
