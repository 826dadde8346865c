using System.Collections.Generic;

namespace ValdeNo.Presentation.ViewModels;

/// <summary>Summarises a batch volume update across enabled custom rules.</summary>
/// <param name="EnabledRuleCount">The number of enabled custom rules considered by the batch.</param>
/// <param name="AppendedRevisionCount">The number of rules that produced a new revision.</param>
/// <param name="UnchangedRuleCount">The number of rules whose requested volume already matched the confirmed output.</param>
/// <param name="FailedRuleNames">The names of enabled rules whose output volume could not be synchronised.</param>
/// <param name="FailureDetail">Optional detail for the first synchronisation failure.</param>
public sealed record SoundResponseRuleVolumeApplyResult(
    int EnabledRuleCount,
    int AppendedRevisionCount,
    int UnchangedRuleCount,
    IReadOnlyList<string> FailedRuleNames,
    string? FailureDetail = null);
