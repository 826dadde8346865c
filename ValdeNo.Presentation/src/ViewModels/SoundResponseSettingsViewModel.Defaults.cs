/*
 * Holds the default application volume for output endpoint settings, 1.
 */
namespace ValdeNo.Presentation.ViewModels;

internal static class SoundResponseOutputEndpointSettingsDefaults
{
    public const double DefaultApplicationVolume = 1d;
}
