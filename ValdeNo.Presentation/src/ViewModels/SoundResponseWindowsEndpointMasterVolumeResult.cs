namespace ValdeNo.Presentation.ViewModels;

/// <summary>
/// The Windows endpoint master volume of an output device, reported as configuration status only.
/// </summary>
public sealed record SoundResponseWindowsEndpointMasterVolumeResult
{
    private SoundResponseWindowsEndpointMasterVolumeResult(
        string endpointIdentity,
        bool isAvailable,
        double? volumePercent,
        string statusText)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(endpointIdentity);
        ArgumentException.ThrowIfNullOrWhiteSpace(statusText);
        // Availability and value must agree: an available result needs a value and an unavailable
        // one must have none. Any present value must be finite and within 0–100 inclusive.
        if (isAvailable != volumePercent.HasValue
            || (volumePercent is { } percent && (!double.IsFinite(percent) || percent is < 0 or > 100)))
        {
            throw new ArgumentException("An available Windows endpoint master volume requires one finite 0–100 value.", nameof(volumePercent));
        }

        // Both strings are validated first and then trimmed, so stored text is never blank and
        // never has outer whitespace.
        EndpointIdentity = endpointIdentity.Trim();
        IsAvailable = isAvailable;
        VolumePercent = volumePercent;
        StatusText = statusText.Trim();
    }

    /// <summary>The output endpoint the value describes.</summary>
    public string EndpointIdentity { get; }

    /// <summary>Whether the master volume could be read.</summary>
    public bool IsAvailable { get; }

    /// <summary>One endpoint-wide 0–100 value when available; otherwise null.</summary>
    public double? VolumePercent { get; }

    /// <summary>User-facing status text.</summary>
    public string StatusText { get; }

    public static SoundResponseWindowsEndpointMasterVolumeResult Available(
        string endpointIdentity,
        double volumePercent,
        string? statusText = null)
        => new(endpointIdentity, true, volumePercent, statusText ?? $"Windows 设备主音量 {volumePercent:0}%。");

    public static SoundResponseWindowsEndpointMasterVolumeResult Unavailable(string endpointIdentity, string statusText)
        => new(
            endpointIdentity,
            false,
            null,
            AudioFailurePresentation.SanitizeExternalFailure(
                statusText,
                "Windows 播放设备音量暂时不可用，请刷新设备后重试"));
}
