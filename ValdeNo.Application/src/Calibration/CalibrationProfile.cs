/*
 * Builds and checks a calibration profile that pairs one calibration record with a device binding
 * and either automatic or reference evidence, then derives a canonical JSON payload and its
 * SHA-256 hash. CreateAutomatic and CreateReference make new profiles with fresh identifiers, and
 * Restore rebuilds one from given parts. All three go through the private constructor, which
 * rejects any record, binding and evidence that disagree before anything is stored. The canonical
 * JSON and hash are computed once, at the end of construction, from the stored members.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using ValdeNo.Core.Calibration;
using ValdeNo.Core.Devices;

namespace ValdeNo.Application.Calibration;

/// <summary>
/// A self-contained profile used to restore one device-bound calibration record.
/// </summary>
public sealed record CalibrationProfile
{
    /// <summary>
    /// The constructor rejects any other value, including through Restore, so a profile carrying a
    /// different format version cannot be rebuilt.
    /// </summary>
    public const int CurrentFormatVersion = 1;
    /// <summary>
    /// Written as PayloadVersion at the top of every canonical document, so changing it changes
    /// every payload hash.
    /// </summary>
    public const int CurrentCanonicalPayloadVersion = 1;

    /// <summary>
    /// General defaults keep property names as declared in the canonical records, and no
    /// indentation keeps the text compact; any change here alters the payload text and therefore
    /// the hash.
    /// </summary>
    private static readonly JsonSerializerOptions CanonicalJsonOptions = new(JsonSerializerDefaults.General)
    {
        WriteIndented = false
    };

    /// <summary>
    /// Checks run in a fixed order: the identifier and version first, then null arguments, then
    /// fingerprint and status agreement, then the evidence-specific rules, so the cheaper
    /// mismatches are reported first.
    /// </summary>
    private CalibrationProfile(
        Guid id,
        int profileFormatVersion,
        CalibrationRecord record,
        CalibrationProfileDeviceBinding deviceBinding,
        CalibrationProfileEvidence evidence)
    {
        if (id == Guid.Empty)
            throw new ArgumentException("A calibration profile requires a non-empty identifier.", nameof(id));
        if (profileFormatVersion != CurrentFormatVersion)
        {
            throw new ArgumentOutOfRangeException(
                nameof(profileFormatVersion),
                profileFormatVersion,
                "This build only accepts the current local calibration profile format.");
        }

        ArgumentNullException.ThrowIfNull(record);
        ArgumentNullException.ThrowIfNull(deviceBinding);
        ArgumentNullException.ThrowIfNull(evidence);
        // A mismatch means the record was established for a different device chain than the one
        // the binding describes.
        if (record.DeviceChainFingerprint != deviceBinding.DeviceChainFingerprint)
        {
            throw new ArgumentException(
                "Calibration record and local device binding must have the same device-chain fingerprint.",
                nameof(deviceBinding));
        }

        if (record.Status != evidence.Status)
        {
            throw new ArgumentException(
                "Calibration record and profile evidence must use the same status.",
                nameof(evidence));
        }

        // Beyond status agreement, this re-derives the offset from the saved evidence and rejects
        // the profile if it differs.
        ValidateRecordAndEvidence(record, evidence);

        Id = id;
        ProfileFormatVersion = profileFormatVersion;
        Record = record;
        DeviceBinding = deviceBinding;
        Evidence = evidence;
        // Must follow the property assignments because CreateCanonicalPayloadJson reads Id,
        // Record, DeviceBinding and Evidence; the hash covers the UTF-8 bytes of that text and is
        // 64 lowercase hex characters.
        CanonicalPayloadJson = CreateCanonicalPayloadJson();
        CanonicalPayloadSha256 = Convert.ToHexString(
            SHA256.HashData(Encoding.UTF8.GetBytes(CanonicalPayloadJson)))
            .ToLowerInvariant();
    }

    public Guid Id { get; }
    public int ProfileFormatVersion { get; }
    public CalibrationRecord Record { get; }
    public CalibrationProfileDeviceBinding DeviceBinding { get; }
    public CalibrationProfileEvidence Evidence { get; }
    public string CanonicalPayloadJson { get; }
    public string CanonicalPayloadSha256 { get; }
    /// <summary>
    /// Taken from the record; the constructor has already required it to equal the binding's
    /// fingerprint.
    /// </summary>
    public DeviceChainFingerprint DeviceChainFingerprint => Record.DeviceChainFingerprint;

    /// <summary>
    /// A new Guid is drawn on every call, so two profiles built from the same definition differ in
    /// Id and therefore in canonical payload and hash.
    /// </summary>
    public static CalibrationProfile CreateAutomatic(AutomaticCalibrationProfileDefinition definition)
    {
        ArgumentNullException.ThrowIfNull(definition);

        var record = CalibrationRecord.Automatic(
            definition.DeviceChainFingerprint,
            definition.AbsoluteOffsetDecibels,
            definition.EstablishedAtUtc,
            definition.Source,
            definition.ProfileVersion);

        return new CalibrationProfile(
            Guid.NewGuid(),
            CurrentFormatVersion,
            record,
            definition.DeviceBinding,
            new AutomaticCalibrationProfileEvidence(
                definition.EvidenceKind,
                definition.ObservedSensitivityInDbfs2));
    }

    /// <summary>
    /// The record's Source and Note come from the same input fields as the evidence's
    /// ReferenceSource and Note, which keeps the ordinal equality checks in
    /// ValidateRecordAndEvidence satisfied.
    /// </summary>
    public static CalibrationProfile CreateReference(
        AudioDeviceSnapshot device,
        ReferenceCalibrationInput input)
    {
        ArgumentNullException.ThrowIfNull(device);
        ArgumentNullException.ThrowIfNull(input);

        var record = CalibrationRecord.Reference(
            device.Fingerprint,
            input.AbsoluteOffsetDecibels,
            input.ReferenceLevelDecibelsA,
            input.EstablishedAtUtc,
            input.ReferenceSource,
            input.Note);

        return new CalibrationProfile(
            Guid.NewGuid(),
            CurrentFormatVersion,
            record,
            CalibrationProfileDeviceBinding.From(device),
            new ReferenceCalibrationProfileEvidence(
                input.Weighting,
                input.AveragingWindow,
                input.ObservedAWeightedDbfs,
                input.ReferenceSource,
                input.EnvironmentDescription,
                input.Note));
    }

    /// <summary>
    /// Applies the same validation as creation and recomputes the payload and hash from the parts
    /// rather than accepting stored values.
    /// </summary>
    public static CalibrationProfile Restore(
        Guid id,
        int profileFormatVersion,
        CalibrationRecord record,
        CalibrationProfileDeviceBinding deviceBinding,
        CalibrationProfileEvidence evidence)
    {
        return new CalibrationProfile(id, profileFormatVersion, record, deviceBinding, evidence);
    }

    private string CreateCanonicalPayloadJson()
    {
        // Each value is reduced to a culture-free form: the Id as 32 hex digits without hyphens
        // ("N"), enums as integers, the timestamp as UTC ticks and doubles as round-trip strings.
        var document = new CanonicalCalibrationProfileDocument(
            CurrentCanonicalPayloadVersion,
            Id.ToString("N"),
            ProfileFormatVersion,
            new CanonicalCalibrationRecordDocument(
                (int)Record.Status,
                Record.DeviceChainFingerprint.Value,
                FormatDouble(Record.OffsetDecibels),
                Record.EstablishedAtUtc.UtcDateTime.Ticks,
                Record.Source,
                Record.ProfileVersion,
                FormatNullableDouble(Record.ReferenceLevelDecibels),
                Record.Note),
            new CanonicalDeviceBindingDocument(
                DeviceBinding.DeviceChainFingerprint.Value,
                DeviceBinding.EndpointId,
                DeviceBinding.ContainerId,
                DeviceBinding.HardwareId,
                DeviceBinding.DisplayName),
            CreateCanonicalEvidenceDocument(Evidence));

        return JsonSerializer.Serialize(document, CanonicalJsonOptions);
    }

    /// <summary>
    /// Both evidence kinds map onto one flat document with a Kind discriminator; fields belonging
    /// to the other kind are null, so the JSON property set stays the same.
    /// </summary>
    private static CanonicalCalibrationEvidenceDocument CreateCanonicalEvidenceDocument(
        CalibrationProfileEvidence evidence)
    {
        switch (evidence)
        {
            case AutomaticCalibrationProfileEvidence automatic:
                return new CanonicalCalibrationEvidenceDocument(
                    "automatic",
                    (int)automatic.EvidenceKind,
                    FormatNullableDouble(automatic.ObservedSensitivityInDbfs2),
                    null,
                    null,
                    null,
                    null,
                    null,
                    null);
            case ReferenceCalibrationProfileEvidence reference:
                return new CanonicalCalibrationEvidenceDocument(
                    "reference",
                    null,
                    null,
                    (int)reference.Weighting,
                    reference.AveragingWindow.Ticks,
                    FormatDouble(reference.ObservedAWeightedDbfs),
                    reference.ReferenceSource,
                    reference.EnvironmentDescription,
                    reference.Note);
            default:
                // The constructor's validation already throws for unknown evidence types, so this
                // branch is only reached if that order changes.
                throw new ArgumentOutOfRangeException(
                    nameof(evidence),
                    evidence.GetType(),
                    "Unknown calibration profile evidence type.");
        }
    }

    private static string FormatDouble(double value)
    {
        // Preserve exact doubles by using .NET's round-trip representation
        // before any payload hashing.
        var normalized = value == 0 ? 0 : value;
        // Round-trip format with invariant culture always uses a period as the decimal separator,
        // for example 0.1 becomes "0.1".
        return normalized.ToString("R", System.Globalization.CultureInfo.InvariantCulture);
    }

    private static string? FormatNullableDouble(double? value)
    {
        // A null input stays null and is serialized as a JSON null.
        return value is null ? null : FormatDouble(value.Value);
    }

    private static void ValidateRecordAndEvidence(
        CalibrationRecord record,
        CalibrationProfileEvidence evidence)
    {
        switch (evidence)
        {
            case AutomaticCalibrationProfileEvidence automatic:
                // An automatic profile needs Automatic status and a non-blank profile version, and
                // it must leave the reference-only level and note empty.
                if (
                    record.Status != CalibrationStatus.Automatic
                    || string.IsNullOrWhiteSpace(record.ProfileVersion)
                    || record.ReferenceLevelDecibels is not null
                    || record.Note is not null)
                {
                    throw new ArgumentException(
                        "An automatic profile requires a versioned automatic record without reference-only fields.",
                        nameof(record));
                }

                // Only Windows sensitivity evidence gets this check: the sensitivity must be
                // present and supported, and the offset must equal 94 minus it exactly, for
                // example sensitivity -38 requires an offset of 132. The double comparison is
                // exact, so the offset must be computed the same way when the profile is created.
                if (
                    automatic.EvidenceKind
                        == AutomaticCalibrationEvidenceKind.WindowsSensitivityMetadata
                    && (automatic.ObservedSensitivityInDbfs2 is not { } sensitivity
                        || !AutomaticCalibrationProfileDefinition.IsSupportedWindowsSensitivity(
                            sensitivity)
                        || record.OffsetDecibels != 94 - sensitivity))
                {
                    throw new ArgumentException(
                        "A Windows-sensitivity profile offset must be derived directly from the saved observed metadata.",
                        nameof(record));
                }

                break;
            case ReferenceCalibrationProfileEvidence reference:
                // The pattern both requires a reference level and binds it for the checks below.
                if (
                    record.Status != CalibrationStatus.Reference
                    || record.ReferenceLevelDecibels is not { } referenceLevel)
                {
                    throw new ArgumentException(
                        "A reference profile requires a reference record and reading.",
                        nameof(record));
                }

                // Re-running the input validator on saved values holds a restored profile to the
                // same rules as freshly entered reference input.
                var validation = ReferenceCalibrationInputValidator.Validate(
                    new ReferenceCalibrationRequest(
                        referenceLevel,
                        reference.ObservedAWeightedDbfs,
                        reference.Weighting,
                        reference.AveragingWindow,
                        record.EstablishedAtUtc,
                        reference.ReferenceSource,
                        reference.EnvironmentDescription,
                        reference.Note));
                // Source and note comparisons are ordinal, so a difference in case alone fails.
                if (
                    !validation.IsValid
                    || !string.Equals(record.Source, reference.ReferenceSource, StringComparison.Ordinal)
                    || !string.Equals(record.Note, reference.Note, StringComparison.Ordinal))
                {
                    throw new ArgumentException(
                        "The reference record and its local evidence do not describe the same validated observation.",
                        nameof(record));
                }

                // The offset must equal the reference level minus the observed A-weighted dBFS
                // exactly, for example 94 and -30 require 124.
                if (record.OffsetDecibels
                    != referenceLevel - reference.ObservedAWeightedDbfs)
                {
                    throw new ArgumentException(
                        "The reference record offset does not match its saved reference and dBFS readings.",
                        nameof(record));
                }

                break;
            default:
                throw new ArgumentOutOfRangeException(
                    nameof(evidence),
                    evidence.GetType(),
                    "Unknown calibration profile evidence type.");
        }
    }

    /// <summary>
    /// The order of parameters sets the order of JSON properties, so reordering them changes the
    /// payload text and hash.
    /// </summary>
    private sealed record CanonicalCalibrationProfileDocument(
        int PayloadVersion,
        string ProfileId,
        int ProfileFormatVersion,
        CanonicalCalibrationRecordDocument Record,
        CanonicalDeviceBindingDocument DeviceBinding,
        CanonicalCalibrationEvidenceDocument Evidence);

    /// <summary>
    /// Doubles are carried as strings produced by FormatDouble, and the timestamp is carried as
    /// ticks, so the serializer never formats a number or date itself.
    /// </summary>
    private sealed record CanonicalCalibrationRecordDocument(
        int Status,
        string DeviceChainFingerprint,
        string? OffsetDecibels,
        long EstablishedAtUtcTicks,
        string Source,
        string ProfileVersion,
        string? ReferenceLevelDecibels,
        string? Note);

    private sealed record CanonicalDeviceBindingDocument(
        string DeviceChainFingerprint,
        string EndpointId,
        string? ContainerId,
        string? HardwareId,
        string DisplayName);

    /// <summary>
    /// Automatic-only fields come first and reference-only fields after, and each kind leaves the
    /// other's fields null.
    /// </summary>
    private sealed record CanonicalCalibrationEvidenceDocument(
        string Kind,
        int? AutomaticEvidenceKind,
        string? ObservedSensitivityInDbfs2,
        int? ReferenceWeighting,
        long? AveragingWindowTicks,
        string? ObservedAWeightedDbfs,
        string? ReferenceSource,
        string? EnvironmentDescription,
        string? Note);
}
