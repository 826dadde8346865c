/*
 * Immutable summary of a batch over enabled rules: rule counts, failed rule names and optional
 * failure detail.
 */
using System.Collections.Generic;

namespace ValdeNo.Presentation.ViewModels;

public sealed record SoundResponseRuleOutputApplyResult(
    int EnabledRuleCount,
    int AppendedRevisionCount,
    int UnchangedRuleCount,
    IReadOnlyList<string> FailedRuleNames,
    string? FailureDetail = null);
