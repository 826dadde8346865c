/*
 * Decides whether a legacy trigger should have its minimum-loudness gate replaced by a standalone
 * user-defined dBA condition, and performs that replacement. RequiresIndependentThresholdUpgrade
 * accepts only two exact trigger layouts: a single product-category path or a three-path parallel
 * layout. Both must carry a finite loudness threshold and a fast condition listening only for
 * recognized vocalization. Upgrade calls it first and returns the input untouched when it does not
 * match. Because an upgraded trigger has no loudness threshold and a UserDefined fast condition,
 * it no longer matches, so repeated upgrades leave it as is.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ValdeNo.Core.SoundResponse;

namespace ValdeNo.Application.SoundResponse;

public static class SoundResponseGuidedThresholdPolicy
{
    public const string LegacyTriggerPolicyVersion = "sound-response-v1";
    /// <summary>
    /// These fixed values go into every condition CreateCondition builds: a threshold of 70 yields
    /// (70, 100 ms, 3, 500 ms).
    /// </summary>
    public const double ReleaseHysteresisDba = 3;
    public static readonly TimeSpan EnterDuration = TimeSpan.FromMilliseconds(100);
    public static readonly TimeSpan ReleaseDuration = TimeSpan.FromMilliseconds(500);

    public static SoundResponseUserDefinedDbaCondition CreateCondition(double thresholdDba)
    {
        // NaN and both infinities are rejected here, so a built condition always holds a finite
        // threshold.
        if (!double.IsFinite(thresholdDba))
        {
            throw new ArgumentOutOfRangeException(nameof(thresholdDba));
        }

        return new SoundResponseUserDefinedDbaCondition(
            thresholdDba,
            EnterDuration,
            ReleaseHysteresisDba,
            ReleaseDuration);
    }

    public static bool RequiresIndependentThresholdUpgrade(SoundResponseTriggerDefinition trigger)
    {
        ArgumentNullException.ThrowIfNull(trigger);
        // Every optional filter must sit at its default; any extra setting, such as a schedule, a
        // second fast event kind or two required occurrences, leaves the trigger unmatched.
        bool candidateCondition =
            trigger.MinimumLoudnessDba is { } threshold &&
            double.IsFinite(threshold) &&
            trigger.UserDefinedDbaCondition is null &&
            trigger.FastDspCondition is { } fast &&
            fast.FrozenEventKinds.Count == 1 &&
            fast.FrozenEventKinds.Contains(SoundResponseFastEventKind.RecognizedVocalization) &&
            fast.DetectorKind is null &&
            fast.FrozenRequiredParameters.Count == 0 &&
            trigger.MinimumOccurrences == 1 &&
            trigger.OccurrenceWindow is null &&
            trigger.MinimumDuration == TimeSpan.Zero &&
            trigger.Schedule is null &&
            trigger.Sequence is null &&
            trigger.InputEndpointIdentity is null &&
            trigger.MonitoringModes is null&&
            trigger.HomeActivityPolicy == SoundResponseHomeActivityPolicy.MonitoringAlreadyActive &&
            trigger.SemanticPresenceRequirement == SoundResponseSemanticPresenceRequirement.Any &&
            trigger.RawSourceClassIndex is null &&
            trigger.ProductCategory is null;
        if (!candidateCondition)
        {
            return false;
        }

        bool singlePath = trigger.AcceptedPaths.Count == 1 &&
                          trigger.AcceptedPaths.Contains(SoundResponseTriggerPath.ProductCategory) &&
                          trigger.ExecutionMode == SoundResponseExecutionMode.ClassificationOnly &&
                          trigger.Combination == SoundResponseTriggerCombination.All &&
                          trigger.MinimumConfidence is null &&
                          trigger.EffectiveProductCategories.Count == 0 &&
                          trigger.SemanticIdentity is null &&
                          trigger.SemanticStability is null &&
                          trigger.SemanticConfirmationWindow is null;
        // These comparisons are exact, so a confidence of 0.3499 or a confirmation window of 2.9
        // seconds fails the match.
        bool allPaths = trigger.AcceptedPaths.Count == 3 &&
                        trigger.AcceptedPaths.Contains(SoundResponseTriggerPath.ProductCategory) &&
                        trigger.AcceptedPaths.Contains(SoundResponseTriggerPath.RawYamNet) &&
                        trigger.AcceptedPaths.Contains(SoundResponseTriggerPath.UserDefinedDbaCondition) &&
                        trigger.ExecutionMode == SoundResponseExecutionMode.Parallel &&
                        trigger.Combination == SoundResponseTriggerCombination.All &&
                        trigger.MinimumConfidence == 0.35 &&
                        trigger.EffectiveProductCategories.Count > 0 &&
                        trigger.SemanticIdentity is not null &&
                        trigger.SemanticStability is { Mode: SoundResponseSemanticStabilityMode.SameSemanticIdentity, RequiredWindows: 1 } stability &&
                        stability.Window is null &&
                        trigger.SemanticConfirmationWindow == TimeSpan.FromSeconds(3);
        // A trigger that passes the shared checks but fits neither layout, for example two
        // accepted paths, is not upgraded.
        return singlePath || allPaths;
    }

    public static SoundResponseTriggerDefinition Upgrade(SoundResponseTriggerDefinition trigger)
    {
        ArgumentNullException.ThrowIfNull(trigger);
        if (!RequiresIndependentThresholdUpgrade(trigger))
        {
            return trigger;
        }

        // Safe to dereference because the match above required a finite MinimumLoudnessDba.
        double threshold = trigger.MinimumLoudnessDba!.Value;
        // The with-expression copies all other members, including AcceptedPaths and ExecutionMode;
        // a gate of 65 dBA becomes a null MinimumLoudnessDba plus a condition carrying 65.
        return trigger with
        {
            MinimumLoudnessDba = null,
            FastDspCondition = new SoundResponseFastDspCondition(
                new HashSet<SoundResponseFastEventKind> { SoundResponseFastEventKind.UserDefined },
                null,
                null),
            UserDefinedDbaCondition = CreateCondition(threshold)
        };
    }
}
