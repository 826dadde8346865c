namespace ValdeNo.App.Wpf.SoundResponse;

/// <summary>
/// One WAV file of a bundled asset pack manifest: its bare file name, display name and SHA-256.
/// </summary>
public sealed class SoundResponseBundledAssetManifestItem
{
    public string FileName { get; init; } = string.Empty;
    public string DisplayName { get; init; } = string.Empty;
    public string Sha256 { get; init; } = string.Empty;
}
