using ValdeNo.Core.SoundResponse;

namespace ValdeNo.Presentation.ViewModels;

/// <summary>Presents one Home-card activity policy with localised display text.</summary>
/// <param name="Value">The bound activity policy value.</param>
/// <param name="DisplayName">The localised policy name.</param>
public sealed record SoundResponseHomeActivityPolicyOption(
    SoundResponseHomeActivityPolicy Value,
    string DisplayName);
