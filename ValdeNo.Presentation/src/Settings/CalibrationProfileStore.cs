using System.Text.Json;
using ValdeNo.Application.Calibration;
using ValdeNo.Core.Calibration;
using ValdeNo.Core.Devices;

namespace ValdeNo.Presentation.Settings;

/// <summary>
/// Keeps the local calibration profiles in a JSON file. Each profile is stored with its canonical
/// payload hash; on load every profile is rebuilt through <see cref="CalibrationProfile.Restore"/>
/// and must reproduce that hash, or the whole file is ignored.
/// </summary>
public sealed class CalibrationProfileStore : ICalibrationProfileStore
{
    /// <summary>
    /// A file with any other schema version is reported as invalid or unsupported, not converted.
    /// </summary>
    public const int SettingsSchemaVersion = 1;
    /// <summary>
    /// These strings are written to the evidence Kind field, and Restore matches them exactly,
    /// including case.
    /// </summary>
    private const string AutomaticEvidenceKind = "automatic";
    private const string ReferenceEvidenceKind = "reference";
    /// <summary>
    /// Serializes Load and Save on this instance only.
    /// </summary>
    private readonly object _gate = new();

    public CalibrationProfileStore(string settingsPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(settingsPath);
        // Resolved once, so a later change of the current directory cannot redirect a relative
        // path.
        SettingsPath = Path.GetFullPath(settingsPath);
    }

    public string SettingsPath { get; }

    public CalibrationProfileStoreLoadResult Load()
    {
        lock (_gate)
        {
            string? text;
            try
            {
                // A null result is treated as a missing file and reported as NotFound.
                text = JsonSettingsFile.TryReadText(SettingsPath);
            }
            catch (Exception exception) when (JsonSettingsFile.IsFileSystemFailure(exception))
            {
                // A read failure is reported with its message, and the session stays uncalibrated.
                return CalibrationProfileStoreLoadResult.Error("无法读取本机校准档案（" + exception.Message + "）；当前将保持未校准状态。");
            }

            if (text is null)
            {
                return CalibrationProfileStoreLoadResult.NotFound();
            }

            try
            {
                var document = JsonSerializer.Deserialize<CalibrationProfilesDocument>(text, JsonSettingsFile.Options);
                // A null document, a different schema version or a missing profile list each count
                // as unsupported.
                if (document is null || document.SchemaVersion != SettingsSchemaVersion || document.Profiles is null)
                {
                    return CalibrationProfileStoreLoadResult.InvalidOrUnsupported();
                }

                // Restore throws for any bad entry, so no single profile is skipped on its own.
                return CalibrationProfileStoreLoadResult.Loaded(document.Profiles.Select(Restore));
            }
            catch (Exception exception) when (
                exception is JsonException or ArgumentException or InvalidDataException or NotSupportedException or FormatException)
            {
                // Only these parse and validation failures become InvalidOrUnsupported; any other
                // exception propagates to the caller.
                return CalibrationProfileStoreLoadResult.InvalidOrUnsupported();
            }
        }
    }

    public void Save(IReadOnlyCollection<CalibrationProfile> profiles)
    {
        ArgumentNullException.ThrowIfNull(profiles);
        lock (_gate)
        {
            // ToArray runs before Write is called, so an unknown evidence type throws before the
            // file is touched. Every save writes the current schema version.
            JsonSettingsFile.Write(
                SettingsPath,
                new CalibrationProfilesDocument(SettingsSchemaVersion, profiles.Select(ToDocument).ToArray()));
        }
    }

    private static CalibrationProfile Restore(CalibrationProfileDocument? document)
    {
        // A null profile entry, or a missing record, binding or evidence section, rejects the
        // file.
        if (document?.Record is not { } record ||
            document.DeviceBinding is not { } binding ||
            document.Evidence is not { } evidence)
        {
            throw new InvalidDataException("校准档案缺少必要内容。");
        }

        // The record and binding fingerprints are parsed separately and are not compared here.
        var fingerprint = DeviceChainFingerprint.Parse(record.DeviceChainFingerprint);
        // The stored integer is cast without a range check, and unknown values fall to the
        // throwing arm. A Reference record also requires a reference level.
        var calibrationRecord = (CalibrationStatus)record.Status switch
        {
            CalibrationStatus.Automatic => CalibrationRecord.Automatic(
                fingerprint,
                record.OffsetDecibels,
                record.EstablishedAtUtc,
                record.Source,
                record.ProfileVersion),
            CalibrationStatus.Reference when record.ReferenceLevelDecibels is { } referenceLevel => CalibrationRecord.Reference(
                fingerprint,
                record.OffsetDecibels,
                referenceLevel,
                record.EstablishedAtUtc,
                record.Source,
                record.Note),
            _ => throw new InvalidDataException("校准记录的状态无效。")
        };
        // Each evidence kind needs its own fields to be present. A known kind with a missing
        // required field throws like an unknown kind.
        CalibrationProfileEvidence profileEvidence = evidence.Kind switch
        {
            AutomaticEvidenceKind when evidence.AutomaticEvidenceKind is { } kind => new AutomaticCalibrationProfileEvidence(
                (AutomaticCalibrationEvidenceKind)kind,
                evidence.ObservedSensitivityInDbfs2),
            ReferenceEvidenceKind when evidence.ReferenceWeighting is { } weighting &&
                                       evidence.AveragingWindowTicks is { } ticks &&
                                       evidence.ObservedAWeightedDbfs is { } observed &&
                                       evidence.ReferenceSource is not null => new ReferenceCalibrationProfileEvidence(
                (ReferenceCalibrationWeighting)weighting,
                TimeSpan.FromTicks(ticks),
                observed,
                evidence.ReferenceSource,
                evidence.EnvironmentDescription,
                evidence.Note),
            _ => throw new InvalidDataException("校准证据的类型无效。")
        };
        // The hash comparison ignores case, so a digest stored in either hex case is accepted.
        var profile = CalibrationProfile.Restore(
            document.Id,
            document.ProfileFormatVersion,
            calibrationRecord,
            new CalibrationProfileDeviceBinding(
                DeviceChainFingerprint.Parse(binding.DeviceChainFingerprint),
                binding.EndpointId,
                binding.ContainerId,
                binding.HardwareId,
                binding.DisplayName),
            profileEvidence);
        // The rebuilt payload must hash to the saved value, so an edited or partly written profile
        // is never applied.
        if (!string.Equals(profile.CanonicalPayloadSha256, document.CanonicalPayloadSha256, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("校准档案的内容校验不匹配。");
        }

        return profile;
    }

    /// <summary>
    /// Mirrors Restore: each evidence kind fills only its own fields and leaves the other kind's
    /// fields null.
    /// </summary>
    private static CalibrationProfileDocument ToDocument(CalibrationProfile profile)
    {
        var record = profile.Record;
        var binding = profile.DeviceBinding;
        var evidence = profile.Evidence switch
        {
            AutomaticCalibrationProfileEvidence automatic => new CalibrationEvidenceDocument(
                AutomaticEvidenceKind,
                (int)automatic.EvidenceKind,
                automatic.ObservedSensitivityInDbfs2,
                null,
                null,
                null,
                null,
                null,
                null),
            ReferenceCalibrationProfileEvidence reference => new CalibrationEvidenceDocument(
                ReferenceEvidenceKind,
                null,
                null,
                (int)reference.Weighting,
                reference.AveragingWindow.Ticks,
                reference.ObservedAWeightedDbfs,
                reference.ReferenceSource,
                reference.EnvironmentDescription,
                reference.Note),
            _ => throw new ArgumentOutOfRangeException(nameof(profile), "Unknown calibration profile evidence type.")
        };
        return new CalibrationProfileDocument(
            profile.Id,
            profile.ProfileFormatVersion,
            new CalibrationRecordDocument(
                (int)record.Status,
                record.DeviceChainFingerprint.Value,
                record.OffsetDecibels,
                record.EstablishedAtUtc,
                record.Source,
                record.ProfileVersion,
                record.ReferenceLevelDecibels,
                record.Note),
            new CalibrationDeviceBindingDocument(
                binding.DeviceChainFingerprint.Value,
                binding.EndpointId,
                binding.ContainerId,
                binding.HardwareId,
                binding.DisplayName),
            evidence,
            profile.CanonicalPayloadSha256);
    }

    /// <summary>
    /// These records define the file layout. Renaming a property changes which JSON field it reads
    /// and writes through JsonSettingsFile.Options.
    /// </summary>
    private sealed record CalibrationProfilesDocument(
        int SchemaVersion,
        IReadOnlyList<CalibrationProfileDocument?> Profiles);

    private sealed record CalibrationProfileDocument(
        Guid Id,
        int ProfileFormatVersion,
        CalibrationRecordDocument? Record,
        CalibrationDeviceBindingDocument? DeviceBinding,
        CalibrationEvidenceDocument? Evidence,
        string? CanonicalPayloadSha256);

    private sealed record CalibrationRecordDocument(
        int Status,
        string DeviceChainFingerprint,
        double OffsetDecibels,
        DateTimeOffset EstablishedAtUtc,
        string Source,
        string? ProfileVersion,
        double? ReferenceLevelDecibels,
        string? Note);

    private sealed record CalibrationDeviceBindingDocument(
        string DeviceChainFingerprint,
        string EndpointId,
        string? ContainerId,
        string? HardwareId,
        string DisplayName);

    /// <summary>
    /// A single flat record serves both evidence kinds, selected by Kind; the fields of the other
    /// kind stay null.
    /// </summary>
    private sealed record CalibrationEvidenceDocument(
        string Kind,
        int? AutomaticEvidenceKind,
        double? ObservedSensitivityInDbfs2,
        int? ReferenceWeighting,
        long? AveragingWindowTicks,
        double? ObservedAWeightedDbfs,
        string? ReferenceSource,
        string? EnvironmentDescription,
        string? Note);
}
