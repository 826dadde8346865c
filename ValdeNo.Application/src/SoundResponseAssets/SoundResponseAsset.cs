/*
 * Validates and holds one revision of a sound response asset, and keeps the ordered list of
 * revisions for a single asset. The constructor is the only gate: it checks the storage mode,
 * location, hash, size and audio format together, and rejects any combination where the generated
 * and file-backed rules mix. WithValidationState and CreateGenerated both go through that
 * constructor, so every instance passes the same checks. SoundResponseAssetHistory starts from one
 * revision and only accepts the next revision number of the same asset, so Current is always the
 * last revision appended.
 */
using System.Globalization;

namespace ValdeNo.Application.SoundResponseAssets;

/// <summary>
/// One immutable revision of a response asset. Every adjustment creates a new revision
/// instead of mutating the audio bytes that an automation artifact is bound to.
/// </summary>
public sealed record SoundResponseAsset
{
    /// <param name="sha256">The frozen linked-file identity; null only for reproducible generated audio.</param>
    public SoundResponseAsset(
        Guid assetId,
        int revision,
        string displayName,
        SoundResponseAssetStorageMode storageMode,
        string location,
        string? sha256,
        long sizeBytes,
        SoundResponseAssetContainerFormat containerFormat,
        SoundResponseAssetSampleFormat sampleFormat,
        int sampleRate,
        int channels,
        TimeSpan duration,
        DateTimeOffset addedAtUtc,
        SoundResponseAssetValidationState validationState,
        SoundResponseGeneratedNoiseDefinition? generatedDefinition = null)
    {
        // Identity, revision, name and location are checked before anything that depends on
        // storage mode.
        if (assetId == Guid.Empty)
        {
            throw new ArgumentException("An asset requires a non-empty identity.", nameof(assetId));
        }

        ArgumentOutOfRangeException.ThrowIfLessThan(revision, 1);
        ArgumentException.ThrowIfNullOrWhiteSpace(displayName);
        ArgumentException.ThrowIfNullOrWhiteSpace(location);

        // Casts of undefined numbers into any of the four enums are rejected here, so the
        // mode-specific rules below only ever see known values.
        if (!Enum.IsDefined(storageMode) ||
            !Enum.IsDefined(containerFormat) ||
            !Enum.IsDefined(sampleFormat) ||
            !Enum.IsDefined(validationState))
        {
            throw new ArgumentOutOfRangeException(nameof(storageMode), "An asset contains an unknown enum value.");
        }

        // The trimmed location is validated because the trimmed form is what gets stored.
        ValidateLocation(storageMode, location.Trim());

        // Generated audio is identified by its definition, so a hash must be absent (null or
        // empty), while file-backed audio must carry a well-formed SHA-256.
        if (storageMode == SoundResponseAssetStorageMode.Generated)
        {
            if (!string.IsNullOrEmpty(sha256))
            {
                throw new ArgumentException(
                    "A generated asset has a generated fingerprint, not a file SHA-256.",
                    nameof(sha256));
            }
        }
        else
        {
            ValidateSha256(sha256);
        }

        ArgumentOutOfRangeException.ThrowIfNegative(sizeBytes);
        // Only generated assets may report zero bytes; CreateGenerated always passes 0.
        if (storageMode != SoundResponseAssetStorageMode.Generated && sizeBytes == 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(sizeBytes),
                "A file-backed response asset cannot be empty.");
        }

        // Both bounds are inclusive: 44_100 and 192_000 pass, while 7_999 and 192_001 throw.
        if (sampleRate is < 8_000 or > 192_000)
        {
            throw new ArgumentOutOfRangeException(
                nameof(sampleRate),
                "A response asset sample rate must be from 8 kHz through 192 kHz.");
        }

        if (channels is < 1 or > 8)
        {
            throw new ArgumentOutOfRangeException(
                nameof(channels),
                "A response asset must contain from one through eight channels.");
        }

        if (duration <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(duration), "A response asset duration must be positive.");
        }

        // Only a zero offset is accepted, so a timestamp such as 12:00+02:00 is rejected even
        // though it names a valid instant.
        if (addedAtUtc.Offset != TimeSpan.Zero)
        {
            throw new ArgumentException("An asset timestamp must be UTC.", nameof(addedAtUtc));
        }

        if (storageMode == SoundResponseAssetStorageMode.Generated &&
            (containerFormat != SoundResponseAssetContainerFormat.GeneratedNoise ||
             sampleFormat != SoundResponseAssetSampleFormat.GeneratedFloat32))
        {
            throw new ArgumentException(
                "Generated assets require the generated-noise container and sample format.");
        }

        // Accepts any sample format whose enum value is at or below Pcm32, so which formats count
        // as supported depends on the declaration order of that enum.
        if (storageMode != SoundResponseAssetStorageMode.Generated &&
            (containerFormat != SoundResponseAssetContainerFormat.Wav ||
             sampleFormat > SoundResponseAssetSampleFormat.Pcm32))
        {
            throw new ArgumentException("File-backed V1 response assets must use a supported integer PCM WAV format.");
        }

        if (storageMode == SoundResponseAssetStorageMode.Generated)
        {
            // The stored location must be exactly the definition's persistent key, compared
            // ordinally, so the definition and the stored location cannot drift apart.
            if (generatedDefinition is null ||
                !string.Equals(location, generatedDefinition.ToPersistentKey(), StringComparison.Ordinal))
            {
                throw new ArgumentException(
                    "A generated asset requires its complete stable generator definition.",
                    nameof(generatedDefinition));
            }

            if (generatedDefinition.SampleRate != sampleRate || generatedDefinition.Channels != channels)
            {
                throw new ArgumentException(
                    "The generated definition must agree with the stored audio format.",
                    nameof(generatedDefinition));
            }
        }
        else if (generatedDefinition is not null)
        {
            throw new ArgumentException("A file-backed asset cannot contain a generated definition.", nameof(generatedDefinition));
        }

        AssetId = assetId;
        Revision = revision;
        // Names and locations are stored trimmed, and validation ran on the trimmed location, so
        // the stored location is the one that was checked.
        DisplayName = displayName.Trim();
        StorageMode = storageMode;
        Location = location.Trim();
        // The hash is stored in upper case, so the same file hashed in lower case yields an equal
        // stored value.
        Sha256 = sha256?.ToUpperInvariant();
        SizeBytes = sizeBytes;
        ContainerFormat = containerFormat;
        SampleFormat = sampleFormat;
        SampleRate = sampleRate;
        Channels = channels;
        Duration = duration;
        AddedAtUtc = addedAtUtc;
        ValidationState = validationState;
        GeneratedDefinition = generatedDefinition;
    }

    public Guid AssetId { get; }

    public int Revision { get; }

    public string DisplayName { get; }

    public SoundResponseAssetStorageMode StorageMode { get; }

    public string Location { get; }

    public string? Sha256 { get; }

    public long SizeBytes { get; }

    public SoundResponseAssetContainerFormat ContainerFormat { get; }

    public SoundResponseAssetSampleFormat SampleFormat { get; }

    public int SampleRate { get; }

    public int Channels { get; }

    public TimeSpan Duration { get; }

    public DateTimeOffset AddedAtUtc { get; }

    public SoundResponseAssetValidationState ValidationState { get; }

    public SoundResponseGeneratedNoiseDefinition? GeneratedDefinition { get; }

    /// <summary>The identity that automation must record when it emits this asset.</summary>
    public string ContentFingerprint => Sha256 ?? GeneratedDefinition!.Fingerprint;

    /// <summary>Returns a non-destructive replacement with an updated validation result.</summary>
    public SoundResponseAsset WithValidationState(SoundResponseAssetValidationState state) => new(
        AssetId,
        Revision,
        DisplayName,
        StorageMode,
        Location,
        Sha256,
        SizeBytes,
        ContainerFormat,
        SampleFormat,
        SampleRate,
        Channels,
        Duration,
        AddedAtUtc,
        state,
        GeneratedDefinition);

    /// <summary>
    /// Generated assets never match, because they have no file content to compare. For file-backed
    /// assets a malformed hash throws instead of returning false. A match needs both the same size
    /// and the same hash, ignoring case.
    /// </summary>
    public bool HasSameFrozenContent(long sizeBytes, string sha256)
    {
        if (StorageMode == SoundResponseAssetStorageMode.Generated)
        {
            return false;
        }

        ValidateSha256(sha256);
        return SizeBytes == sizeBytes &&
            string.Equals(Sha256, sha256, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Builds every file-related argument from the definition (location from its persistent key,
    /// sample rate and channels from its fields, no hash, zero size). This means the constructor's
    /// generated-mode consistency checks always pass for the values taken from the definition. A
    /// null definition throws before any other argument is evaluated.
    /// </summary>
    public static SoundResponseAsset CreateGenerated(
        Guid assetId,
        int revision,
        string displayName,
        SoundResponseGeneratedNoiseDefinition definition,
        TimeSpan duration,
        DateTimeOffset addedAtUtc,
        SoundResponseAssetValidationState validationState = SoundResponseAssetValidationState.Validated) => new(
            assetId,
            revision,
            displayName,
            SoundResponseAssetStorageMode.Generated,
            definition?.ToPersistentKey() ?? throw new ArgumentNullException(nameof(definition)),
            null,
            0,
            SoundResponseAssetContainerFormat.GeneratedNoise,
            SoundResponseAssetSampleFormat.GeneratedFloat32,
            definition.SampleRate,
            definition.Channels,
            duration,
            addedAtUtc,
            validationState,
            definition);

    /// <summary>
    /// Referenced paths must be fully qualified and must not start with a double backslash, so
    /// network paths are rejected. Managed and generated locations must be relative with no "." or
    /// ".." segment, split on either slash. For example, "voices/alert.wav" passes and
    /// "voices/../x.wav" throws. Generated keys must also satisfy this relative-path rule.
    /// </summary>
    private static void ValidateLocation(SoundResponseAssetStorageMode storageMode, string location)
    {
        if (storageMode == SoundResponseAssetStorageMode.Referenced)
        {
            if (!Path.IsPathFullyQualified(location) || location.StartsWith(@"\\", StringComparison.Ordinal))
            {
                throw new ArgumentException(
                    "A referenced asset requires a fully qualified local, non-network path.",
                    nameof(location));
            }
        }
        else if (Path.IsPathRooted(location) || location.Split(['/', '\\'], StringSplitOptions.RemoveEmptyEntries)
            .Any(segment => segment is "." or ".."))
        {
            throw new ArgumentException(
                "A managed or generated asset requires a controlled relative location.",
                nameof(location));
        }
    }

    /// <summary>
    /// Null or whitespace throws first. After that the value must be exactly 64 characters, each a
    /// hex digit in either case.
    /// </summary>
    private static void ValidateSha256(string? sha256)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sha256);
        if (sha256.Length != 64 || !sha256.All(Uri.IsHexDigit))
        {
            throw new ArgumentException("An asset SHA-256 must be exactly 64 hexadecimal characters.", nameof(sha256));
        }

        ulong.Parse(sha256.AsSpan(0, 16), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
    }
}

/// <summary>
/// The immutable collection of every revision for a stable response asset. It is the
/// model's revision-history boundary; callers cannot delete or mutate an existing revision
/// and thereby make an older automation's provenance ambiguous.
/// </summary>
public sealed class SoundResponseAssetHistory
{
    /// <summary>
    /// The list is private and is only ever appended to. The read-only wrapper views the same list,
    /// so Revisions reflects appends without exposing Add or Remove.
    /// </summary>
    private readonly List<SoundResponseAsset> _revisions;
    private readonly System.Collections.ObjectModel.ReadOnlyCollection<SoundResponseAsset> _readOnlyRevisions;

    public SoundResponseAssetHistory(SoundResponseAsset firstRevision)
    {
        ArgumentNullException.ThrowIfNull(firstRevision);
        // The history is never empty, so the index lookups in AssetId and Current always find an
        // element.
        _revisions = [firstRevision];
        _readOnlyRevisions = _revisions.AsReadOnly();
    }

    public Guid AssetId => _revisions[0].AssetId;
    public SoundResponseAsset Current => _revisions[^1];
    public IReadOnlyList<SoundResponseAsset> Revisions => _readOnlyRevisions;

    /// <summary>Records a new revision without changing any earlier audio fingerprint.</summary>
    public void AppendRevision(SoundResponseAsset replacement)
    {
        ArgumentNullException.ThrowIfNull(replacement);
        // Replacements must continue the sequence exactly. If Current is revision 3, only revision
        // 4 of the same asset is accepted; 3, 5 or a different asset ID throws and leaves the list
        // unchanged.
        if (replacement.AssetId != AssetId || replacement.Revision != Current.Revision + 1)
        {
            throw new InvalidOperationException("Asset revisions must be appended contiguously for the same asset.");
        }

        _revisions.Add(replacement);
    }
}
