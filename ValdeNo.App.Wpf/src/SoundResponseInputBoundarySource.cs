namespace ValdeNo.App.Wpf;

/// <summary>
/// What ended the sound-response input continuity at a boundary.
/// </summary>
internal enum SoundResponseInputBoundarySource
{
    InputUnavailable
}
