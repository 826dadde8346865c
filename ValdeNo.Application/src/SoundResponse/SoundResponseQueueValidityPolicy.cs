using ValdeNo.Core.SoundResponse;

namespace ValdeNo.Application.SoundResponse;

public static class SoundResponseQueueValidityPolicy
{
    /// <summary>
    /// Runtime-only fallback for records authored before explicit queue validity existed.
    /// Migration writes this value into the immutable rule revision rather than treating
    /// the historical zero value itself as an inexpiring command.
    /// </summary>
    public static readonly TimeSpan Default = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Only an exact zero counts as legacy. Any other value, including a negative one, is left as
    /// it is.
    /// </summary>
    public static bool RequiresUpgrade(SoundResponseActionDefinition action)
    {
        ArgumentNullException.ThrowIfNull(action);
        return action.QueueValidity == TimeSpan.Zero;
    }

    /// <summary>
    /// This is idempotent. An action that already has a non-zero validity is returned unchanged.
    /// </summary>
    public static SoundResponseActionDefinition Upgrade(
        SoundResponseActionDefinition action)
    {
        ArgumentNullException.ThrowIfNull(action);
        return RequiresUpgrade(action)
            ? action with { QueueValidity = Default }
            : action;
    }
}
