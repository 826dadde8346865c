namespace ValdeNo.App.Wpf;

/// <summary>
/// Explicit values keep each kind's number fixed even if the members are reordered.
/// </summary>
internal enum SystemPowerTransitionKind
{
    Suspending = 0,
    Resuming = 1
}
