/*
 * Holds the trigger metadata recorded with a loudness event: which trigger reasons fired and the
 * user's threshold in dB(A), or a single legacy marker for records that captured neither. The
 * public constructor and the static instance both go through the private validating constructor,
 * so every instance is either captured (one or more reasons, a finite threshold) or legacy (no
 * reasons, no threshold), never a mix.
 */
namespace ValdeNo.Core.Monitoring;

using ValdeNo.Core.Primitives;

public sealed record EventTriggerSnapshot
{
    /// <summary>
    /// The one legacy instance; callers compare against it or check IsLegacyNotProvided rather than
    /// building legacy values themselves.
    /// </summary>
    public static EventTriggerSnapshot LegacyNotProvided { get; } = new(
        LoudnessTriggerReason.None,
        userThresholdDecibelsA: null,
        isLegacyNotProvided: true);

    /// <summary>
    /// Takes a non-nullable threshold, so outside code can only build captured snapshots; the
    /// legacy flag is fixed to false here.
    /// </summary>
    public EventTriggerSnapshot(LoudnessTriggerReason reasons,
        double userThresholdDecibelsA)
        : this(reasons, userThresholdDecibelsA, isLegacyNotProvided: false)
    {
    }

    /// <summary>
    /// Replaces the record's generated copy constructor used by with-expressions, copying values
    /// that were already checked when the original was built.
    /// </summary>
    private EventTriggerSnapshot(EventTriggerSnapshot original)
    {
        Reasons = original.Reasons;
        UserThresholdDecibelsA = original.UserThresholdDecibelsA;
        IsLegacyNotProvided = original.IsLegacyNotProvided;
    }

    private EventTriggerSnapshot(LoudnessTriggerReason reasons,
        double? userThresholdDecibelsA,
        bool isLegacyNotProvided)
    {
        // Reason flags are checked first, so a bad flag value is reported ahead of any threshold
        // problem.
        ValidateReasons(reasons, isLegacyNotProvided);
        if (isLegacyNotProvided)
        {
            if (userThresholdDecibelsA is not null)
            {
                throw new ArgumentException(
                    "Legacy trigger metadata must not invent a user threshold.");
            }
        }
        else
        {
            if (userThresholdDecibelsA is null)
            {
                throw new ArgumentException(
                    "Captured trigger metadata requires the user threshold.",
                    nameof(userThresholdDecibelsA));
            }

            // Rejects NaN and infinities, which would make threshold comparisons meaningless.
            DomainGuard.Finite(userThresholdDecibelsA.Value,
                nameof(userThresholdDecibelsA));
        }

        Reasons = reasons;
        UserThresholdDecibelsA = userThresholdDecibelsA;
        IsLegacyNotProvided = isLegacyNotProvided;
    }

    public LoudnessTriggerReason Reasons { get; }

    /// <summary>
    /// Null only on the legacy instance.
    /// </summary>
    public double? UserThresholdDecibelsA { get; }

    public bool IsLegacyNotProvided { get; }

    private static void ValidateReasons(LoudnessTriggerReason reasons,
        bool isLegacyNotProvided)
    {
        // Any bit outside the low four flag bits is unknown; for example a value of 0x10 throws
        // here.
        if ((reasons & ~(LoudnessTriggerReason)0xF) != 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(reasons),
                reasons,
                "Unknown loudness trigger reason flags.");
        }

        // These two checks keep the legacy flag and the reasons in step: captured needs at least
        // one reason, legacy must have none.
        if (!isLegacyNotProvided && reasons == LoudnessTriggerReason.None)
        {
            throw new ArgumentException(
                "Captured trigger metadata needs at least one trigger reason.",
                nameof(reasons));
        }

        if (isLegacyNotProvided && reasons != LoudnessTriggerReason.None)
        {
            throw new ArgumentException(
                "Legacy trigger metadata must not claim captured trigger reasons.",
                nameof(reasons));
        }
    }
}
