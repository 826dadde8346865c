using System.Globalization;

using ValdeNo.Core.Monitoring;

namespace ValdeNo.Presentation.ViewModels;

/// <summary>
/// Display facts for one existing evidence artifact. Playback availability is derived from the persisted
/// byte length, so no native/file handle is held by the observable event.
/// </summary>
public sealed class EvidenceFileViewModel
{
    private readonly EvidenceReference _evidence;
    private readonly int _ordinal;

    /// <param name="ordinal">One-based presentation ordinal, not a path or native handle.</param>
    public EvidenceFileViewModel(EvidenceReference evidence, int ordinal)
    {
        _evidence = evidence ?? throw new ArgumentNullException(nameof(evidence));
        // Ordinals start at 1, so the first clip is shown as "录音片段 1"; zero or negative values
        // throw.
        ArgumentOutOfRangeException.ThrowIfLessThan(ordinal, 1);
        _ordinal = ordinal;
    }

    /// <summary>Persisted evidence metadata kept for supervised command composition without path fallback.</summary>
    public EvidenceReference Source => _evidence;

    /// <summary>
    /// A zero-length record cannot be played, so the play command can be disabled without opening
    /// the file.
    /// </summary>
    public bool CanPlay => _evidence.ByteLength > 0;

    public string PlayAccessibilityText => "播放" + DisplayName;

    public string StopAccessibilityText => "停止播放" + DisplayName;

    public string DisplayName => "录音片段 " + _ordinal.ToString(CultureInfo.InvariantCulture);

    /// <summary>Workspace-relative persisted path. It is evidence metadata, not a file-system dialog value.</summary>
    public string RelativePath => _evidence.RelativePath;

    public string Sha256 => _evidence.Sha256;

    public string HashText => "SHA-256 " + Sha256;

    /// <summary>
    /// Byte count uses N0 with invariant culture, so 1234567 shows as "1,234,567 字节".
    /// </summary>
    public string FormatText => AudioFormatDisplayText.Format(_evidence.Format, true)
        + " · " + _evidence.ByteLength.ToString("N0", CultureInfo.InvariantCulture) + " 字节";
}
