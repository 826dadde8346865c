/*
 * Describes one sound response action as an immutable record and checks that its settings fit
 * together. Positional values carry the asset, endpoint, volume, playback mode, timing and
 * policies, and init-only properties add optional settings with defaults. Validate throws
 * ArgumentException or ArgumentOutOfRangeException at the first rule broken, so callers should run
 * it before relying on the values. The derived properties and AllowsFallback read the same state
 * without validating it.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ValdeNo.Core.SoundResponse;

public sealed record SoundResponseActionDefinition(
    string AssetIdentity,
    string RequestedOutputEndpoint,
    double RequestedApplicationVolume,
    SoundResponsePlaybackMode PlaybackMode,
    TimeSpan? FixedDuration,
    int? FixedLoopCount,
    TimeSpan Cooldown,
    TimeSpan QueueValidity,
    SoundResponseMonitoringPolicy MonitoringPolicy,
    SoundResponseConcurrencyPolicy ConcurrencyPolicy)
{
    /// <summary>
    /// The setter copies the incoming sequence into a new read-only array, so later changes to the
    /// caller's list do not reach the record; null stays null.
    /// </summary>
    public IReadOnlyList<string>? PlaybackLibraryAssetIdentities { get; init => field = value is null ? null : Array.AsReadOnly(value.ToArray()); }
    public TimeSpan FadeIn { get; init; } = TimeSpan.Zero;
    public TimeSpan FadeOut { get; init; } = TimeSpan.Zero;
    public SoundResponseRetriggerPolicy RetriggerPolicy { get; init; } = SoundResponseRetriggerPolicy.IgnoreWhilePlaying;
    public int? DailyActivationLimit { get; init; }
    public string? DailyLimitWindowsTimeZoneId { get; init; }
    public SoundResponseOutputEndpointSelectionMode OutputEndpointSelectionMode { get; init; } =
        SoundResponseOutputEndpointSelectionMode.SpecificEndpoint;
    public SoundResponseEndpointFallbackPolicy AllowedEndpointFallback { get; init; } =
        SoundResponseEndpointFallbackPolicy.None;
    public SoundResponseConfirmedEndpoint? LastConfirmedOutputEndpoint { get; init; }
    public SoundResponseConfirmedEndpointSet? LastConfirmedOutputEndpoints { get; init; }
    /// <summary>
    /// Prefers the multi-endpoint set. Otherwise it wraps the single confirmed endpoint in a
    /// one-item set, and yields null when neither is set.
    /// </summary>
    public SoundResponseConfirmedEndpointSet? EffectiveConfirmedOutputEndpoints =>
        LastConfirmedOutputEndpoints ?? (LastConfirmedOutputEndpoint is { } endpoint
            ? SoundResponseConfirmedEndpointSet.FromSingle(endpoint) : null);
    public SoundResponseExportDisplayPolicy ExportDisplayPolicy { get; init; } = new(false, false);
    public SoundResponseInputDropoutPlaybackPolicy InputDropoutPlaybackPolicy { get; init; } =
        SoundResponseInputDropoutPlaybackPolicy.Pause;
    public SoundResponsePauseMonitoringResumePolicy PauseMonitoringResumePolicy { get; init; } =
        SoundResponsePauseMonitoringResumePolicy.RequireManualResume;

    public void Validate()
    {
        if (string.IsNullOrWhiteSpace(AssetIdentity) || string.IsNullOrWhiteSpace(RequestedOutputEndpoint))
        {
            throw new ArgumentException("Asset and output endpoint identities are required.");
        }
        if (PlaybackLibraryAssetIdentities is { } playbackLibrary)
        {
            // The bound is inclusive: 999 entries pass and 1000 throw.
            if (playbackLibrary.Count > 999)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(PlaybackLibraryAssetIdentities), "A rule playback library is bounded to 999 exact assets.");
            }
            // Blank entries and the one reserved literal identity are rejected. Comparison is
            // ordinal, so an entry that differs only in case is a different identity and passes.
            if (playbackLibrary.Any(string.IsNullOrWhiteSpace) ||
                playbackLibrary.Any(identity => string.Equals(
                    identity, "sound-response-playback-library/random-v1", StringComparison.Ordinal)))
            {
                throw new ArgumentException(
                    "A rule playback library requires only non-empty exact asset identities.",
                    nameof(PlaybackLibraryAssetIdentities));
            }
            // The list must be free of ordinal duplicates and already in ordinal order. For
            // example, ["b","a"] fails the order check, and ["a","a"] fails the count check even
            // though it is sorted.
            if (playbackLibrary.Distinct(StringComparer.Ordinal).Count() != playbackLibrary.Count ||
                !playbackLibrary.SequenceEqual(
                    playbackLibrary.OrderBy(identity => identity, StringComparer.Ordinal), StringComparer.Ordinal))
            {
                throw new ArgumentException(
                    "A rule playback library must be deduplicated and in stable canonical identity order.",
                    nameof(PlaybackLibraryAssetIdentities));
            }
        }
        // Every enum must hold a named member, so numeric casts with no name fail. The volume must
        // pass SoundResponseApplicationVolume.IsValid, and all four time spans must be zero or
        // more.
        if (!Enum.IsDefined(PlaybackMode) || !Enum.IsDefined(MonitoringPolicy) ||
            !Enum.IsDefined(ConcurrencyPolicy) ||
            !SoundResponseApplicationVolume.IsValid(RequestedApplicationVolume) ||
            Cooldown < TimeSpan.Zero || QueueValidity < TimeSpan.Zero ||
            FadeIn < TimeSpan.Zero || FadeOut < TimeSpan.Zero ||
            !Enum.IsDefined(RetriggerPolicy) ||
            !Enum.IsDefined(OutputEndpointSelectionMode) ||
            !Enum.IsDefined(AllowedEndpointFallback) ||
            !Enum.IsDefined(InputDropoutPlaybackPolicy) ||
            !Enum.IsDefined(PauseMonitoringResumePolicy))
        {
            throw new ArgumentOutOfRangeException(nameof(RequestedApplicationVolume));
        }
        // A null limit passes; only zero or negative values fail here.
        if (DailyActivationLimit is <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(DailyActivationLimit));
        }
        // Limit and time zone come as a pair: a zone without a limit, or a limit with a blank
        // zone, throws.
        if (!DailyActivationLimit.HasValue && DailyLimitWindowsTimeZoneId is not null ||
            DailyActivationLimit.HasValue && string.IsNullOrWhiteSpace(DailyLimitWindowsTimeZoneId))
        {
            throw new ArgumentException(
                "A daily activation limit requires exactly one frozen local Windows time-zone identity.");
        }
        if (DailyLimitWindowsTimeZoneId is { } dailyLimitTimeZoneId)
        {
            try
            {
                // The lookup result is discarded. The call is made so that an unknown or malformed
                // ID surfaces as ArgumentException with the original as the inner exception; other
                // exceptions from the lookup pass through unchanged.
                _ = TimeZoneInfo.FindSystemTimeZoneById(dailyLimitTimeZoneId);
            }
            catch (Exception exception) when (
                exception is TimeZoneNotFoundException or InvalidTimeZoneException)
            {
                throw new ArgumentException(
                    "The frozen daily-limit Windows time-zone ID is unknown or invalid.",
                    nameof(DailyLimitWindowsTimeZoneId), exception);
            }
        }
        if (OutputEndpointSelectionMode == SoundResponseOutputEndpointSelectionMode.SpecificEndpoint &&
            string.IsNullOrWhiteSpace(RequestedOutputEndpoint))
        {
            throw new ArgumentException("A specific output selection requires an endpoint identity.");
        }
        if (LastConfirmedOutputEndpoint is not null)
        {
            LastConfirmedOutputEndpoint.Validate();
        }
        if (LastConfirmedOutputEndpoints is not null)
        {
            LastConfirmedOutputEndpoints.Validate();
        }
        // When both forms are present, the set must hold exactly one endpoint, and it must equal
        // the single confirmed endpoint under ==.
        if (LastConfirmedOutputEndpoint is not null && LastConfirmedOutputEndpoints is not null &&
            (LastConfirmedOutputEndpoints.Count != 1 ||
             LastConfirmedOutputEndpoints.Endpoints[0] != LastConfirmedOutputEndpoint))
        {
            throw new ArgumentException("Legacy and multi-endpoint confirmations disagree.");
        }
        ArgumentNullException.ThrowIfNull(ExportDisplayPolicy);
        var hasDuration = FixedDuration is not null;
        var hasLoops = FixedLoopCount is not null;
        // Values that are present must be positive: a zero duration or a loop count of 0 throws,
        // while null skips the check.
        if (FixedDuration is { } duration && duration <= TimeSpan.Zero ||
            FixedLoopCount is < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(FixedDuration));
        }
        // Each mode allows only its own field. Once and UntilUserStops take neither field,
        // FixedDuration takes only the duration, and FixedLoopCount takes only the count. For
        // example, FixedDuration mode with both values set fails, and an undefined mode falls to
        // false.
        var modeIsValid = PlaybackMode switch
        {
            SoundResponsePlaybackMode.Once or SoundResponsePlaybackMode.UntilUserStops => !hasDuration && !hasLoops,
            SoundResponsePlaybackMode.FixedDuration => hasDuration && !hasLoops,
            SoundResponsePlaybackMode.FixedLoopCount => !hasDuration && hasLoops,
            _ => false
        };
        if (!modeIsValid)
        {
            throw new ArgumentException("Playback fields must be mutually exclusive and match playback mode.");
        }
    }
    /// <summary>
    /// None is accepted whatever the configured policy. Any other fallback is accepted only when it
    /// equals AllowedEndpointFallback.
    /// </summary>
    public bool AllowsFallback(SoundResponseEndpointFallbackPolicy fallback) =>
        fallback == SoundResponseEndpointFallbackPolicy.None || AllowedEndpointFallback == fallback;
    /// <summary>
    /// True only when monitoring is paused and the resume policy is automatic; manual resume or any
    /// other monitoring policy gives false.
    /// </summary>
    public bool ShouldResumeMonitoringAutomatically =>
        MonitoringPolicy == SoundResponseMonitoringPolicy.PauseMonitoring &&
        PauseMonitoringResumePolicy == SoundResponsePauseMonitoringResumePolicy.ResumeAutomatically;
}
