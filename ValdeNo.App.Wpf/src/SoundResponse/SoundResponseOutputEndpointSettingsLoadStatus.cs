/*
 * Outcome of loading output endpoint settings: loaded, not found, invalid, or unavailable.
 */
using ValdeNo.Application.SoundResponse.Runtime;
using ValdeNo.Core.SoundResponse;

namespace ValdeNo.App.Wpf.SoundResponse;

public enum SoundResponseOutputEndpointSettingsLoadStatus
{
    Loaded,
    NotFound,
    Invalid,
    Unavailable
}
