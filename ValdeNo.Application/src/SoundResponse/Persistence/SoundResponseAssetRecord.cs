/*
 * Describes one stored sound asset as an immutable record and checks it in Validate. Fields shared
 * by all assets are checked first, then rules chosen by StorageMode. Modes 0 and 1 need a file
 * hash and no generator fields, mode 3 keeps only a 64-character legacy identity, and mode 2 must
 * rebuild its Location and fingerprint from its generator settings. The shared checks come from
 * static helpers on SoundResponseRuleRevisionRecord.
 */
using System;
using System.Buffers;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
namespace ValdeNo.Application.SoundResponse.Persistence;
public sealed record SoundResponseAssetRecord(
    Guid AssetId, int Revision, string DisplayName, int StorageMode,
    string Location, string Sha256, long SizeBytes, int ContainerFormat, int SampleFormat,
    int SampleRate, int Channels, long DurationTicks, DateTimeOffset AddedAtUtc,
    int ValidationState, string? GeneratedKind = null,
    string? GeneratedAlgorithmRevision = null, string? GeneratedSeed = null,
    string? GeneratedFingerprint = null, string? LegacyV12Sha256 = null)
{
    /// <summary>
    /// Throws on the first broken rule and returns normally when the record is consistent; the
    /// record itself is never changed.
    /// </summary>
    public void Validate()
    {
        SoundResponseRuleRevisionRecord.RequireId(AssetId, nameof(AssetId));
        SoundResponseRuleRevisionRecord.Positive(Revision, nameof(Revision));
        SoundResponseRuleRevisionRecord.Require(DisplayName, nameof(DisplayName));
        SoundResponseRuleRevisionRecord.Require(Location, nameof(Location));
        // Every failure in this range check reports StorageMode as the parameter name, whichever
        // field is out of range. Modes 0 and 1 also need a positive size, while modes 2 and 3 may
        // have a size of zero.
        if (StorageMode is < 0 or > 3 || ContainerFormat is < 0 or > 1 || SampleFormat is < 0 or > 4 || ValidationState is < 0 or > 5 ||
            SizeBytes < 0 || StorageMode is 0 or 1 && SizeBytes <= 0 ||
            SampleRate is < 8000 or > 192000 || Channels is < 1 or > 8 || DurationTicks <= 0)
            throw new ArgumentOutOfRangeException(nameof(StorageMode));
        var fileBacked = StorageMode == 2;
        if (StorageMode is 0 or 1)
        {
            SoundResponseRuleRevisionRecord.Sha(Sha256, nameof(Sha256));
            if (GeneratedKind != null || GeneratedAlgorithmRevision != null || GeneratedSeed != null || GeneratedFingerprint != null || LegacyV12Sha256 != null)
                throw new ArgumentException("File-backed assets cannot carry generator identity.");
        }
        else if (StorageMode == 3)
        {
            // Besides having no hash or generator fields, a mode 3 asset must carry
            // ValidationState 3.
            if (Sha256 != null || GeneratedKind != null || GeneratedAlgorithmRevision != null || GeneratedSeed != null || GeneratedFingerprint != null || ValidationState != 3)
                throw new ArgumentException("An opaque legacy asset is unsupported and cannot be treated as generated or file-backed content.");
            SoundResponseRuleRevisionRecord.Require(LegacyV12Sha256, nameof(LegacyV12Sha256));
            if (LegacyV12Sha256!.Length != 64)
                throw new ArgumentException("An opaque v12 legacy identity must retain its original 64-character declaration.", nameof(LegacyV12Sha256));
        }
        else if (fileBacked)
        {
            if (Sha256 != null || LegacyV12Sha256 != null || ContainerFormat != 1 || SampleFormat != 4)
                throw new ArgumentException("Generated assets use generated-noise identity, not a file SHA-256.");
            SoundResponseRuleRevisionRecord.Require(GeneratedKind, nameof(GeneratedKind));
            SoundResponseRuleRevisionRecord.Require(GeneratedAlgorithmRevision, nameof(GeneratedAlgorithmRevision));
            SoundResponseRuleRevisionRecord.Require(GeneratedSeed, nameof(GeneratedSeed));
            // NumberStyles.None accepts only plain digits that fit in a ulong, so a sign, spaces
            // or separators in the seed fail.
            if (GeneratedKind is not ("White" or "Pink" or "Brown") || !ulong.TryParse(GeneratedSeed, NumberStyles.None, CultureInfo.InvariantCulture, out _))
                throw new ArgumentOutOfRangeException(nameof(GeneratedKind));
            SoundResponseRuleRevisionRecord.Require(GeneratedFingerprint, nameof(GeneratedFingerprint));
            if (!GeneratedFingerprint!.StartsWith("generated:", StringComparison.Ordinal) || GeneratedFingerprint.Length != "generated:".Length + 64 || GeneratedFingerprint[^64..].Any(c => !Uri.IsHexDigit(c)))
                throw new ArgumentException("A stable generated fingerprint is required.", nameof(GeneratedFingerprint));
            // For example, with revision "1", kind White, seed 42, 48000 Hz and 2 channels,
            // Location must be exactly "1|White|42|48000|2".
            ReadOnlySpan<string> parts = [GeneratedAlgorithmRevision!, GeneratedKind!, GeneratedSeed!, SampleRate.ToString(CultureInfo.InvariantCulture), Channels.ToString(CultureInfo.InvariantCulture)];
            var expected = string.Join('|', parts);
            // The fingerprint must equal "generated:" followed by the SHA-256 of the UTF-8 joined
            // definition in hex. Case is ignored because Convert.ToHexString emits uppercase,
            // while the earlier check accepts hex digits in either case.
            if (!string.Equals(Location, expected, StringComparison.Ordinal) || !string.Equals(GeneratedFingerprint, "generated:" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(expected))), StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("The generated location and fingerprint must encode its complete stable definition.", nameof(Location));
        }
        // The timestamp is checked last, so it is only checked once the mode-specific rules have
        // passed.
        SoundResponseRuleRevisionRecord.Utc(AddedAtUtc, nameof(AddedAtUtc));
    }
}
