namespace ValdeNo.Application.SoundResponse;

/// <summary>
/// The audited home-presence state is not operationally implied by monitoring mode.
/// An unknown or not-home confirmation is a valid response capture profile: it
/// requires its dedicated no-semantic profile but does not itself deny fast input.
/// </summary>
public enum SoundResponseCaptureHomePresence
{
    Unknown,
    Home,
    NotHome
}

/// <summary>
/// The profile depends on both the monitoring mode and the home presence. Unknown presence still
/// yields a valid profile.
/// </summary>
public interface ISoundResponseCaptureProfileControl
{
    SoundResponseCaptureProfile CurrentProfile { get; }

    ValueTask SetAsync(
        string monitoringMode,
        SoundResponseCaptureHomePresence homePresence,
        CancellationToken cancellationToken = default);
}
