/*
 * Defines the playback library's size limit and a reserved identity that means random selection.
 * It also defines an immutable snapshot of exact asset revisions whose constructor rejects any
 * input that breaks the snapshot's rules.
 */
namespace ValdeNo.Application.SoundResponseAssets;

public static class SoundResponsePlaybackLibrary
{
    public const int MaximumAssets = 999;
    public const string RandomAssetIdentity = "sound-response-playback-library/random-v1";

    public static bool IsRandomSelection(string assetIdentity)
        => string.Equals(assetIdentity, RandomAssetIdentity, StringComparison.Ordinal);
}

public sealed class SoundResponsePlaybackLibrarySnapshot
{
    private readonly IReadOnlyList<SoundResponseAssetIdentity> _assets;

    public SoundResponsePlaybackLibrarySnapshot(
        IEnumerable<SoundResponseAssetIdentity> assets)
    {
        ArgumentNullException.ThrowIfNull(assets);
        // Copying once keeps later changes to the caller's sequence out of the snapshot and lets
        // the checks below enumerate a single array.
        var copied = assets.ToArray();
        if (copied.Length > SoundResponsePlaybackLibrary.MaximumAssets)
            throw new InvalidDataException(
                "The playback library exceeds its bounded snapshot contract.");
        if (copied.Any(static item =>
                item.AssetId == Guid.Empty || item.Revision < 1))
            throw new InvalidDataException(
                "The playback library contains an invalid exact asset identity.");
        // Duplicates are found through the identity type's own equality, so the same asset and
        // revision listed twice fails.
        if (copied.Distinct().Count() != copied.Length)
            throw new InvalidDataException(
                "The playback library contains a duplicate exact asset revision.");
        // Callers must supply identities already sorted by their ToString text under ordinal
        // comparison, because the constructor checks the order but never sorts.
        if (!copied.SequenceEqual(copied.OrderBy(static item => item.ToString(),
                StringComparer.Ordinal)))
            throw new InvalidDataException(
                "The playback library snapshot is not in canonical exact-identity order.");
        _assets = Array.AsReadOnly(copied);
    }

    public static SoundResponsePlaybackLibrarySnapshot Empty { get; } =
        new([]);

    public IReadOnlyList<SoundResponseAssetIdentity> Assets => _assets;
}
