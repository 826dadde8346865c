/*
 * Exposes sound-response rules to the UI: small records carry manual-test results and picker
 * options, and a list-item view model wraps one immutable rule revision together with a mutable
 * rule state. Revision data enters through the constructor or ApplyRevision. Arming changes go
 * through ApplyArming, and runtime outcomes go through ReportRuntimeState. A listen test is
 * bracketed by TryBeginTest and then CompleteTest. Every text property is computed on read from
 * the current revision or state, so each mutator must raise change notifications for whatever it
 * touched.
 */
using System.ComponentModel;
using ValdeNo.Application.SoundResponse;
using ValdeNo.Application.SoundResponseAssets;
using ValdeNo.Core.SoundResponse;

namespace ValdeNo.Presentation.ViewModels;

public sealed record SoundResponseManualTestRequestResult(
    bool Accepted,
    string StatusText,
    string? ResolvedOutputEndpoint = null);

public sealed record SoundResponseCaptureMonitoringModeOption(string Value, string DisplayName);

public sealed record SoundResponseCaptureHomePresenceOption(
    SoundResponseCaptureHomePresence Value,
    string DisplayName);

public sealed class SoundResponseRuleListItemViewModel : ObservableObject
{
    private bool _isTestPending;
    private string _recentResultText = "尚无响应结果。";
    /// <summary>
    /// Set either from the revision's enabled flag plus arming, or directly by a runtime report.
    /// </summary>
    private SoundResponseRuleState _state;
    private string _testStatusText = string.Empty;
    private SoundResponseRuleRevision _revision;

    internal SoundResponseRuleListItemViewModel(
        SoundResponseRuleRevision revision,
        bool isArmed)
    {
        // Only the constructor rejects a null revision.
        _revision = revision ?? throw new ArgumentNullException(nameof(revision));
        _state = DetermineState(revision.Enabled, isArmed);
    }

    public Guid RuleId => _revision.RuleId;

    public int Revision => _revision.Revision;

    public string Name => _revision.Name;

    public bool IsEnabled => _revision.Enabled;

    public string EnabledText => IsEnabled ? "已启用" : "已停用";

    public string ToggleEnabledText => IsEnabled ? "停用规则" : "启用规则";

    public string ToggleEnabledAutomationText => IsEnabled
        ? $"停用响应规则 {Name}"
        : $"启用响应规则 {Name}";

    public string ToggleEnabledHelpText => IsEnabled
        ? "停用这条规则"
        : "启用这条规则";

    public string OpenRuleAutomationText => $"编辑响应规则 {Name}";

    public string TriggerSummary => SoundResponsePresentationText.DescribeTrigger(_revision.Trigger);

    public string SummaryText => SoundResponsePresentationText.DescribeRuleSummary(_revision);

    public string ContentText
    {
        get
        {
            // A non-null per-rule list takes precedence over AssetIdentity, even when it is empty,
            // which shows a count of 0.
            var playbackLibraryAssetIdentities = _revision.Action.PlaybackLibraryAssetIdentities;
            if (playbackLibraryAssetIdentities is not null)
            {
                return $"本规则播放库随机播放（{playbackLibraryAssetIdentities.Count} 个音频）";
            }

            // Without a per-rule list, the asset identity is either the library's random-selection
            // marker or is shown as it stands.
            return SoundResponsePlaybackLibrary.IsRandomSelection(_revision.Action.AssetIdentity)
                ? "播放库随机播放"
                : _revision.Action.AssetIdentity;
        }
    }

    public string EndpointText => SoundResponsePresentationText.DescribeEndpoint(_revision.Action);

    /// <summary>
    /// P0 formats the volume as a whole percentage with the current culture, so 0.75 displays as 75
    /// percent.
    /// </summary>
    public string VolumeText => $"应用音量 {_revision.Action.RequestedApplicationVolume:P0}";

    public SoundResponseRuleState State => _state;

    public string CurrentStatusText => SoundResponsePresentationText.DescribeState(_state);

    public string RecentResultText => _recentResultText;

    public string TestStatusText => _testStatusText;

    public bool IsTestPending => _isTestPending;

    internal SoundResponseRuleRevision RevisionSnapshot => _revision;

    internal void ApplyRevision(SoundResponseRuleRevision revision, bool isArmed)
    {
        _revision = revision;
        // Recomputing from enabled and armed discards any state that ReportRuntimeState set
        // earlier.
        _state = DetermineState(revision.Enabled, isArmed);
        _testStatusText = "规则已更新，可以重新试听。";
        // Clearing the flag lets TryBeginTest succeed again against the new revision.
        _isTestPending = false;
        // All derived texts read _revision, so they are all re-raised. RuleId and RecentResultText
        // are left out.
        RaiseAll();
    }

    internal void ApplyArming(bool isArmed)
    {
        // Runtime-reported states outrank arming. Only states not listed here, such as Disabled,
        // Armed and DisarmedConditionFalse, are recomputed.
        if (_state is SoundResponseRuleState.FrequencyLimited
            or SoundResponseRuleState.Playing
            or SoundResponseRuleState.PlaybackFailed
            or SoundResponseRuleState.BlockedByConflict
            or SoundResponseRuleState.Degraded)
        {
            return;
        }

        _state = DetermineState(IsEnabled, isArmed);
        OnPropertyChanged(nameof(State));
        OnPropertyChanged(nameof(CurrentStatusText));
    }

    public void ReportRuntimeState(SoundResponseRuleState state, string? recentResultText = null)
    {
        _state = state;
        // Null or whitespace text keeps the previous result. RecentResultText is still raised
        // either way.
        if (!string.IsNullOrWhiteSpace(recentResultText))
        {
            _recentResultText = recentResultText;
        }

        OnPropertyChanged(nameof(State));
        OnPropertyChanged(nameof(CurrentStatusText));
        OnPropertyChanged(nameof(RecentResultText));
    }

    /// <summary>
    /// Guards against overlapping tests. When one is already pending, this returns false and
    /// changes nothing. A true result obliges the caller to call CompleteTest later.
    /// </summary>
    internal bool TryBeginTest()
    {
        if (_isTestPending)
        {
            return false;
        }

        _isTestPending = true;
        _testStatusText = "正在准备试听…";
        OnPropertyChanged(nameof(IsTestPending));
        OnPropertyChanged(nameof(TestStatusText));
        return true;
    }

    internal void CompleteTest(string statusText)
    {
        // The pending flag is not checked here, so this always ends the test and overwrites the
        // status text.
        _isTestPending = false;
        _testStatusText = statusText;
        OnPropertyChanged(nameof(IsTestPending));
        OnPropertyChanged(nameof(TestStatusText));
    }

    private static SoundResponseRuleState DetermineState(bool enabled, bool isArmed)
    {
        // Disabled takes priority over arming: enabled false with armed true still gives Disabled.
        if (!enabled)
        {
            return SoundResponseRuleState.Disabled;
        }

        return isArmed
            ? SoundResponseRuleState.Armed
            : SoundResponseRuleState.DisarmedConditionFalse;
    }

    private void RaiseAll()
    {
        OnPropertyChanged(nameof(Revision));
        OnPropertyChanged(nameof(Name));
        OnPropertyChanged(nameof(IsEnabled));
        OnPropertyChanged(nameof(EnabledText));
        OnPropertyChanged(nameof(ToggleEnabledText));
        OnPropertyChanged(nameof(ToggleEnabledAutomationText));
        OnPropertyChanged(nameof(ToggleEnabledHelpText));
        OnPropertyChanged(nameof(OpenRuleAutomationText));
        OnPropertyChanged(nameof(TriggerSummary));
        OnPropertyChanged(nameof(SummaryText));
        OnPropertyChanged(nameof(ContentText));
        OnPropertyChanged(nameof(EndpointText));
        OnPropertyChanged(nameof(VolumeText));
        OnPropertyChanged(nameof(State));
        OnPropertyChanged(nameof(CurrentStatusText));
        OnPropertyChanged(nameof(TestStatusText));
        OnPropertyChanged(nameof(IsTestPending));
    }
}
