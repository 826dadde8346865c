/*
 * Records carrying sound response asset data: measured properties of an asset's content, a
 * validated definition of generated noise, and an admission result paired with a frozen handle.
 * The noise definition rejects bad input in its constructor and derives its fingerprint from its
 * persistent key.
 */
namespace ValdeNo.Application.SoundResponseAssets;

public sealed record SoundResponseAssetInspection(
    string ContentFingerprint,
    long SizeBytes,
    SoundResponseAssetContainerFormat ContainerFormat,
    SoundResponseAssetSampleFormat SampleFormat,
    int SampleRate,
    int Channels,
    TimeSpan Duration,
    double DigitalPeak,
    bool MayContainDigitalClipping,
    bool IsGenerated);

public sealed record SoundResponseGeneratedNoiseDefinition
{
    public SoundResponseGeneratedNoiseDefinition(
        string kind,
        string algorithmRevision,
        ulong seed,
        int sampleRate,
        int channels)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(kind);
        ArgumentException.ThrowIfNullOrWhiteSpace(algorithmRevision);

        // The match is exact and case-sensitive, so "white" is rejected.
        if (kind is not "White" and not "Pink" and not "Brown")
            throw new ArgumentOutOfRangeException(nameof(kind));
        // When both values are out of range, the exception names sampleRate, since that check is
        // made first.
        if (sampleRate is < 8_000 or > 192_000 || channels is < 1 or > 8)
            throw new ArgumentOutOfRangeException(sampleRate is < 8_000 or > 192_000 ? nameof(sampleRate) : nameof(channels));

        Kind = kind;
        AlgorithmRevision = algorithmRevision;
        Seed = seed;
        SampleRate = sampleRate;
        Channels = channels;
        // The fingerprint is computed after every property above is assigned, because
        // ToPersistentKey reads them. It is "generated:" plus the uppercase hex SHA-256 of the
        // key's UTF-8 bytes.
        Fingerprint =
            $"generated:{Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
                System.Text.Encoding.UTF8.GetBytes(ToPersistentKey())))}";
    }

    public string Kind { get; }

    public string AlgorithmRevision { get; }

    public ulong Seed { get; }

    public int SampleRate { get; }

    public int Channels { get; }

    public string Fingerprint { get; }

    /// <summary>
    /// Invariant culture keeps the key the same on every locale. For example, revision "r1", White,
    /// seed 42, 48000 Hz and 2 channels give "r1|White|42|48000|2".
    /// </summary>
    public string ToPersistentKey() =>
        string.Join('|', [
            AlgorithmRevision,
            Kind,
            Seed.ToString(System.Globalization.CultureInfo.InvariantCulture),
            SampleRate.ToString(System.Globalization.CultureInfo.InvariantCulture),
            Channels.ToString(System.Globalization.CultureInfo.InvariantCulture)]);
}

public sealed record SoundResponseAssetFreezeResult(
    SoundResponseAssetAdmissionResult Admission,
    IFrozenSoundResponseAssetHandle Handle);
