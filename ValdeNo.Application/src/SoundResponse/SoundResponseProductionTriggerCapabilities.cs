using System.Runtime.CompilerServices;
using ValdeNo.Core.SoundResponse;

namespace ValdeNo.Application.SoundResponse;

/// <summary>
/// Released capability advertisement: the supported fast events, the published monitoring
/// modes, and support for a capture-time home activity fact.
/// </summary>
public static class SoundResponseProductionTriggerCapabilities
{
    public const string DailyMonitoringMode = "daily";
    public const string NightMonitoringMode = "night";
    public const string AwayMonitoringMode = "away";
    public const string DefaultMonitoringMode = DailyMonitoringMode;
    public const bool SupportsCaptureTimeHomeActivityFact = true;

    /// <summary>
    /// Mode names match case-sensitively, so "Night" is not a published mode.
    /// </summary>
    public static IReadOnlySet<string> MonitoringModes { get; } = new HashSet<string>(
        [DailyMonitoringMode, NightMonitoringMode, AwayMonitoringMode],
        StringComparer.Ordinal);

    /// <summary>
    /// Any named enum member is supported; undefined numeric values cast to the enum are not.
    /// </summary>
    public static bool SupportsFastEvent(SoundResponseFastEventKind kind) =>
        Enum.IsDefined(kind);

    public static bool SupportsMonitoringMode(string? mode) =>
        MonitoringModes.Contains(NormalizeMonitoringMode(mode));

    /// <summary>
    /// Any other value, including null, is returned unchanged; null then fails the membership check
    /// instead of throwing here.
    /// </summary>
    public static string NormalizeMonitoringMode(string? mode) =>
        // A persisted default name remains valid and maps to the default mode.
        string.Equals(mode, "default",
            StringComparison.Ordinal)
            ? DefaultMonitoringMode
            : mode!;
}

/// <summary>The live, strictly validatable acquisition profile.</summary>
public sealed record SoundResponseCaptureProfile(
    string MonitoringMode,
    SoundResponseCaptureHomePresence HomePresence,
    SoundResponseHomeActivityFact? HomeActivityFact = null)
{
    // The initial profile uses the default mode with unknown home presence.
    public static SoundResponseCaptureProfile Initial { get; } = new(
        SoundResponseProductionTriggerCapabilities.DefaultMonitoringMode,
        SoundResponseCaptureHomePresence.Unknown);

    /// <summary>Rejects profiles with an unpublished mode or a home fact that disagrees with the presence.</summary>
    public void Validate()
    {
        // Unknown presence must have no fact, and Home or NotHome must have one.
        if (!Enum.IsDefined(HomePresence) ||
            !SoundResponseProductionTriggerCapabilities.SupportsMonitoringMode(MonitoringMode) ||
            ((HomePresence == SoundResponseCaptureHomePresence.Unknown) != (HomeActivityFact is null)))
            throw new ArgumentException("A capture profile requires one published mode and an explicit fact only for Home/NotHome.");
        HomeActivityFact?.Validate();
        // The fact's home flag must match the presence: true only for Home.
        if (HomeActivityFact is not null &&
            HomeActivityFact.IsHomeActivity !=
                (HomePresence == SoundResponseCaptureHomePresence.Home))
            throw new ArgumentException("The capture-time home confirmation disagrees with its frozen fact.");
    }

    /// <summary>Creates a profile whose source and revision become part of the replay fact.</summary>
    public static SoundResponseCaptureProfile Create(
        string monitoringMode,
        SoundResponseCaptureHomePresence homePresence,
        long revision)
    {
        string canonicalMode =
            SoundResponseProductionTriggerCapabilities.NormalizeMonitoringMode(monitoringMode);
        // Each call creates a new confirmation source id, so two profiles made with the same
        // arguments are not equal.
        var fact = homePresence == SoundResponseCaptureHomePresence.Unknown
            ? null
            : new SoundResponseHomeActivityFact(
                IsHomeActivity: homePresence == SoundResponseCaptureHomePresence.Home,
                VerificationIdentity: $"capture-confirmation:{Guid.NewGuid():N}",
                VerificationRevision: $"capture-profile-revision:{revision}");
        // Validation still runs because the mode or presence value may be unpublished or
        // undefined.
        var result = new SoundResponseCaptureProfile(canonicalMode, homePresence, fact);
        result.Validate();
        return result;
    }
}
