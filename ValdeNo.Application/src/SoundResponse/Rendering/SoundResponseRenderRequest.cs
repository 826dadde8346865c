/*
 * Holds every parameter of one sound render in a single record, along with a Validate method that
 * throws ArgumentException when the request is incomplete or inconsistent. Validate checks in
 * three stages: identifiers, generations, volume, fades, expiry epoch and endpoint strings first;
 * then the legacy default-follow flag against the selection mode; then the playback mode against
 * the duration and loop count. A private helper checks the content fingerprint format.
 */
using ValdeNo.Core.SoundResponse;
using ValdeNo.Core.Time;
namespace ValdeNo.Application.SoundResponse.Rendering;
/// <summary>
/// RenderLegId copies OperationId unless an initializer sets it. The endpoint configuration
/// fingerprint and frozen snapshot default to empty strings, which fail Validate, so callers must
/// set both. The selection mode defaults to SpecificEndpoint, so passing FollowsWindowsDefault true
/// without also setting FollowWindowsDefault throws.
/// </summary>
public sealed record SoundResponseRenderRequest(Guid OperationId, Guid RootDecisionId, int RuleRevision, string AssetIdentity, string ContentFingerprint, string RequestedEndpointId, string ResolvedEndpointId, bool FollowsWindowsDefault, long EndpointSelectionGeneration, long GlobalStopGeneration, double ApplicationVolume, SoundResponsePlaybackMode PlaybackMode, TimeSpan? FixedDuration, int? FixedLoopCount, TimeSpan FadeIn, TimeSpan FadeOut, MonotonicEpochId QueueExpiryEpoch, MonotonicTimestamp QueueExpiresAt, ISoundResponseRenderSource Source) { public bool UsesLiveApplicationVolume { get; init; } public Guid RenderLegId { get; init; } = OperationId; public SoundResponseOutputEndpointSelectionMode EndpointSelectionMode { get; init; } = SoundResponseOutputEndpointSelectionMode.SpecificEndpoint; public SoundResponseEndpointFallbackPolicy EndpointFallbackPolicy { get; init; } public string ResolvedEndpointConfigurationFingerprint { get; init; } = string.Empty; public string FrozenEndpointSnapshot { get; init; } = string.Empty; public long EndpointObservationGeneration { get; init; } public void Validate(){ if(OperationId==Guid.Empty||RenderLegId==Guid.Empty||RootDecisionId==Guid.Empty||RuleRevision<1||string.IsNullOrWhiteSpace(AssetIdentity)||!IsContentFingerprint(ContentFingerprint)||string.IsNullOrWhiteSpace(RequestedEndpointId)||string.IsNullOrWhiteSpace(ResolvedEndpointId)||EndpointSelectionGeneration<0||EndpointObservationGeneration<0||GlobalStopGeneration<0||!SoundResponseApplicationVolume.IsValid(ApplicationVolume)||FadeIn<TimeSpan.Zero||FadeOut<TimeSpan.Zero||QueueExpiryEpoch.IsUnknown||Source is null||!Enum.IsDefined(EndpointSelectionMode)||!Enum.IsDefined(EndpointFallbackPolicy)||string.IsNullOrWhiteSpace(ResolvedEndpointConfigurationFingerprint)||string.IsNullOrWhiteSpace(FrozenEndpointSnapshot))throw new ArgumentException("The frozen render request is incomplete or invalid."); if(FollowsWindowsDefault!=(EndpointSelectionMode==SoundResponseOutputEndpointSelectionMode.FollowWindowsDefault))throw new ArgumentException("Legacy default-follow flag and frozen selection mode disagree."); var hasDuration=FixedDuration.HasValue; var hasLoop=FixedLoopCount.HasValue;
 // Each mode allows one shape only. ExactlyOnce and UntilStop take neither value, FixedDuration
 // takes a positive duration alone, and FixedLoopCount takes a count of 1 or more alone. For
 // example, FixedLoopCount with count 3 passes, but adding any duration throws.
 if(!Enum.IsDefined(PlaybackMode)||(FixedDuration is{ } duration&&duration<=TimeSpan.Zero)||(FixedLoopCount is{ } loopCount and <1)||!((PlaybackMode is SoundResponsePlaybackMode.ExactlyOnce or SoundResponsePlaybackMode.UntilStop&&!hasDuration&&!hasLoop)||(PlaybackMode==SoundResponsePlaybackMode.FixedDuration&&hasDuration&&!hasLoop)||(PlaybackMode==SoundResponsePlaybackMode.FixedLoopCount&&hasLoop&&!hasDuration))) throw new ArgumentException("The frozen playback parameters do not match the requested mode.");
 }
 /// <summary>
 /// Accepts either exactly 64 hex digits, or "generated:" followed by exactly 64 hex digits, which
 /// is 74 characters in all. Uri.IsHexDigit accepts both upper and lower case.
 /// </summary>
 private static bool IsContentFingerprint(string value){ if(value.Length==64&&value.All(Uri.IsHexDigit))return true; const string prefix="generated:"; return value.StartsWith(prefix,StringComparison.Ordinal)&&value.Length==prefix.Length+64&&value[prefix.Length..].All(Uri.IsHexDigit); } }
