using System.Collections.ObjectModel;
using System.ComponentModel;
using ValdeNo.Application.SoundResponse;
using ValdeNo.Application.SoundResponseAssets;
using ValdeNo.Core.SoundResponse;

namespace ValdeNo.Presentation.ViewModels;

/// <summary>
/// Sound-response panel: the saved rules and their enable, delete and test, the rule being edited
/// with its playback library and its save, arming of the response session, and the playback-device
/// section. Arming only ever follows a user request or an automatic restore whose intent token is
/// still current; any user arming change voids a captured restore intent.
/// </summary>
public sealed class SoundResponseViewModel : ObservableObject
{
    private readonly ISoundResponseConfigurationService _configuration;
    private readonly ISoundResponseSessionControl _session;
    private readonly ISoundResponseCaptureProfileControl? _captureProfileControl;
    private readonly Func<IEnumerable<string>?, Action<IReadOnlyList<string>>, SoundResponseAssetLibraryViewModel>? _assetLibraryFactory;
    private readonly ISoundResponseManualTestRequest? _manualTest;
    private readonly ObservableCollection<SoundResponseRuleListItemViewModel> _rules = new();
    private SoundResponseRuleListItemViewModel? _selectedRule;
    private SoundResponseRuleEditorViewModel? _editor;
    private SoundResponseRuleDraft? _editorDraft;
    private SoundResponseCaptureProfile? _captureProfile;
    private bool _isSavePending;
    private bool _isResponsePlaying;
    private string _statusText = string.Empty;
    private long _restoreIntentToken;
    private bool _hasRestoreIntent;

    public SoundResponseViewModel(
        ISoundResponseConfigurationService configuration,
        ISoundResponseSessionControl session,
        Func<IEnumerable<string>?, Action<IReadOnlyList<string>>, SoundResponseAssetLibraryViewModel>? assetLibraryFactory = null,
        ISoundResponseCaptureProfileControl? captureProfileControl = null,
        SoundResponseOutputDevicesViewModel? outputDevices = null,
        ISoundResponseManualTestRequest? manualTest = null)
    {
        _configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
        _session = session ?? throw new ArgumentNullException(nameof(session));
        _captureProfileControl = captureProfileControl;
        _assetLibraryFactory = assetLibraryFactory;
        _manualTest = manualTest;
        OutputDevices = outputDevices;
        Rules = new ReadOnlyObservableCollection<SoundResponseRuleListItemViewModel>(_rules);
        _captureProfile = captureProfileControl?.CurrentProfile;
    }

    public ReadOnlyObservableCollection<SoundResponseRuleListItemViewModel> Rules { get; }

    /// <summary>The playback library of the rule under edit; null until an editor is opened.</summary>
    public SoundResponseAssetLibraryViewModel? AssetLibrary { get; private set; }

    /// <summary>The playback library a new rule starts with: the shipped initial audio once it is seeded.</summary>
    public IReadOnlyList<string> NewRulePlaybackLibraryAssetIdentities { get; set; } = [];

    public SoundResponseOutputDevicesViewModel? OutputDevices { get; }

    public SoundResponseCaptureProfile? CaptureProfile => _captureProfile;

    /// <summary>The saved rule under edit; null while a new rule is edited.</summary>
    public SoundResponseRuleListItemViewModel? SelectedRule => _selectedRule;

    public SoundResponseRuleEditorViewModel? Editor => _editor;

    /// <summary>The draft the editor currently builds; null while its input is invalid.</summary>
    public SoundResponseRuleDraft? EditorDraft => _editorDraft;

    public bool CanSaveEditor => _editor is { CanSave: true } && _editorDraft is not null && !_isSavePending;

    public bool IsSavePending => _isSavePending;

    public bool IsArmed => _session.IsArmed;

    public bool IsResponsePlaying => _isResponsePlaying;

    public bool ShouldOfferResponseStop => IsArmed || _isResponsePlaying;

    public string StatusText => _statusText;

    public async Task LoadRulesAsync(CancellationToken cancellationToken = default)
    {
        IReadOnlyList<SoundResponseRuleRevision> current = await _configuration
            .GetCurrentAsync(cancellationToken)
            .ConfigureAwait(true);
        _rules.Clear();
        foreach (SoundResponseRuleRevision revision in current.Where(static revision => !revision.IsDeleted))
        {
            _rules.Add(new SoundResponseRuleListItemViewModel(revision, IsArmed));
        }
    }

    /// <summary>
    /// Opens the editor on a saved rule, or on a new rule when <paramref name="rule"/> is null. The
    /// asset library is built for that rule's playback library and passes its changes to the
    /// current editor.
    /// </summary>
    public void OpenEditor(SoundResponseRuleListItemViewModel? rule)
    {
        _selectedRule = rule;
        SetEditor(new SoundResponseRuleEditorViewModel(rule is null
            ? CreateNewRuleDraft()
            : SoundResponseRuleDraft.FromRevision(rule.RevisionSnapshot)));
        AssetLibrary = _assetLibraryFactory?.Invoke(
            _editor!.PlaybackLibraryAssetIdentities,
            identities => _editor?.SetPlaybackLibraryAssetIdentities(identities));
        OnPropertyChanged(nameof(AssetLibrary));
        OnPropertyChanged(nameof(SelectedRule));
        SetStatus(rule is null ? "正在新建规则…" : $"正在编辑“{rule.Name}”…");
    }

    public Task SetRuleEnabledAsync(
        SoundResponseRuleListItemViewModel rule,
        bool enabled,
        CancellationToken cancellationToken = default) =>
        ChangeRuleAsync(
            () => _configuration.SetEnabledAsync(rule.RuleId, rule.Revision, enabled, cancellationToken),
            enabled ? $"已启用“{rule.Name}”。" : $"已停用“{rule.Name}”。",
            cancellationToken);

    public Task DeleteRuleAsync(SoundResponseRuleListItemViewModel rule, CancellationToken cancellationToken = default) =>
        ChangeRuleAsync(
            () => _configuration.DeleteAsync(rule.RuleId, rule.Revision, cancellationToken),
            $"已删除“{rule.Name}”。",
            cancellationToken);

    /// <summary>Asks for a manual test of the rule's saved revision; one test per rule at a time.</summary>
    public async Task RequestManualTestAsync(
        SoundResponseRuleListItemViewModel rule,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(rule);
        if (_manualTest is null || !rule.TryBeginTest())
        {
            return;
        }

        try
        {
            SoundResponseManualTestRequestResult result = await _manualTest
                .RequestAsync(rule.RuleId, rule.Revision, cancellationToken)
                .ConfigureAwait(true);
            rule.CompleteTest(result.StatusText);
        }
        catch (Exception exception)
        {
            rule.CompleteTest("试听请求不可用：" + AudioFailurePresentation.Describe(exception, "请稍后重试") + "。");
        }
    }

    /// <summary>
    /// A save that applies replaces the editor with one built from the saved revision; a refused
    /// or failed save keeps the editor and reports why.
    /// </summary>
    public async Task SaveEditorAsync(CancellationToken cancellationToken = default)
    {
        if (!CanSaveEditor || _editor is not { } editor)
        {
            return;
        }

        if (!editor.TryBuildDraft(out SoundResponseRuleDraft? draft, out string validationText) || draft is null)
        {
            SetStatus(validationText);
            return;
        }

        SetSavePending(true);
        try
        {
            // The editor tells the user that saving confirms playback devices not yet confirmed.
            if (editor.LastConfirmedOutputEndpoints is null && OutputDevices is { } outputDevices)
            {
                SoundResponseOutputConfirmationResult confirmation = await outputDevices
                    .ConfirmRuleOutputAsync(draft.Action, cancellationToken)
                    .ConfigureAwait(true);
                editor.ApplyConfirmedOutputEndpoints(confirmation.Confirmations);
                if (!editor.TryBuildDraft(out draft, out validationText) || draft is null)
                {
                    SetStatus(validationText);
                    return;
                }
            }

            SoundResponseRuleListItemViewModel? rule = _selectedRule;
            SoundResponseConfigurationResult result = rule is null
                ? await _configuration.CreateAsync(draft, cancellationToken).ConfigureAwait(true)
                : await _configuration.AppendRevisionAsync(rule.RuleId, rule.Revision, draft, cancellationToken).ConfigureAwait(true);
            if (!result.Succeeded || result.Revision is not { } saved)
            {
                SetStatus(AudioFailurePresentation.SanitizeExternalFailure(result.StatusText, "响应规则未保存，请检查设置后重试") + "。");
                return;
            }

            if (rule is null)
            {
                rule = new SoundResponseRuleListItemViewModel(saved, IsArmed);
                _rules.Add(rule);
            }
            else
            {
                rule.ApplyRevision(saved, IsArmed);
            }

            // Saving an enabled rule disables every other rule in the same write.
            foreach (SoundResponseRuleRevision successor in result.PersistedRevisions.Where(item => item.RuleId != saved.RuleId))
            {
                _rules.FirstOrDefault(item => item.RuleId == successor.RuleId)?.ApplyRevision(successor, IsArmed);
            }

            _selectedRule = rule;
            SetEditor(new SoundResponseRuleEditorViewModel(SoundResponseRuleDraft.FromRevision(saved)));
            OnPropertyChanged(nameof(SelectedRule));
            SetStatus("响应规则已保存。");
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            SetStatus("响应规则未保存：" + AudioFailurePresentation.Describe(exception, "请检查本机存储后重试") + "。");
        }
        finally
        {
            SetSavePending(false);
        }
    }

    /// <summary>
    /// Drops the unsaved edits: a saved rule goes back to its last saved revision, a new rule is
    /// closed. Refused while a save runs.
    /// </summary>
    public Task<bool> DiscardEditorChangesAsync()
    {
        if (_isSavePending)
        {
            return Task.FromResult(false);
        }

        if (_selectedRule is { } rule)
        {
            SetEditor(new SoundResponseRuleEditorViewModel(SoundResponseRuleDraft.FromRevision(rule.RevisionSnapshot)));
        }
        else
        {
            SetEditor(null);
        }

        return Task.FromResult(true);
    }

    public Task RefreshAssetsAsync(CancellationToken cancellationToken = default) =>
        AssetLibrary?.RefreshAsync(cancellationToken) ?? Task.CompletedTask;

    public void ReportUiOperationFailure(string operation, Exception exception)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(operation);
        ArgumentNullException.ThrowIfNull(exception);
        SetStatus($"{operation.Trim()}：{AudioFailurePresentation.Describe(exception, "请重试")}。");
    }

    /// <summary>A user arming change; it voids any captured automatic restore intent.</summary>
    public async Task SetArmedAsync(bool armed, CancellationToken cancellationToken = default)
    {
        _hasRestoreIntent = false;
        try
        {
            if (armed)
            {
                await _session.ArmAsync(cancellationToken).ConfigureAwait(true);
            }
            else
            {
                await _session.DisarmAsync(cancellationToken).ConfigureAwait(true);
            }

            SetStatus(IsArmed ? "声音响应已开启。" : "声音响应已关闭。");
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            SetStatus((armed ? "无法开启声音响应：" : "无法关闭声音响应：")
                + AudioFailurePresentation.Describe(exception, "请稍后重试") + "。");
        }

        RaiseArmingChanged();
    }

    /// <summary>
    /// The session was stopped from outside (capture change, failure, shutdown). A captured
    /// restore intent survives, so the owner can re-arm once the new capture is ready.
    /// </summary>
    public Task ReportExternallyDisarmedAsync(string statusText)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(statusText);
        _isResponsePlaying = false;
        SetStatus(statusText.Trim());
        RaiseArmingChanged();
        return Task.CompletedTask;
    }

    /// <summary>Records that the response was armed before an automatic teardown; false when it was not.</summary>
    public bool TryCaptureAutomaticResponseRestoreIntent(out long token)
    {
        if (!IsArmed)
        {
            token = 0;
            return false;
        }

        _restoreIntentToken = _restoreIntentToken == long.MaxValue ? 1 : _restoreIntentToken + 1;
        _hasRestoreIntent = true;
        token = _restoreIntentToken;
        return true;
    }

    public bool IsAutomaticResponseRestoreIntentCurrent(long token) =>
        _hasRestoreIntent && token == _restoreIntentToken;

    public void ReportResponsePlaying(bool isPlaying)
    {
        if (SetProperty(ref _isResponsePlaying, isPlaying, nameof(IsResponsePlaying)))
        {
            OnPropertyChanged(nameof(ShouldOfferResponseStop));
        }
    }

    public Task FlushPendingOutputConfigurationAsync(CancellationToken cancellationToken = default) =>
        OutputDevices?.FlushPendingAsync(cancellationToken) ?? Task.CompletedTask;

    public void RefreshCaptureProfileFromControl()
    {
        if (_captureProfileControl is null)
        {
            return;
        }

        _captureProfile = _captureProfileControl.CurrentProfile;
        OnPropertyChanged(nameof(CaptureProfile));
    }

    /// <summary>
    /// Re-reads the rules after an applied change, since enabling one rule disables the others.
    /// </summary>
    private async Task ChangeRuleAsync(
        Func<ValueTask<SoundResponseConfigurationResult>> change,
        string appliedText,
        CancellationToken cancellationToken)
    {
        try
        {
            SoundResponseConfigurationResult result = await change().ConfigureAwait(true);
            if (!result.Succeeded)
            {
                SetStatus(AudioFailurePresentation.SanitizeExternalFailure(result.StatusText, "响应规则未更改，请刷新后重试") + "。");
                return;
            }

            await LoadRulesAsync(cancellationToken).ConfigureAwait(true);
            SetStatus(appliedText);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            SetStatus("响应规则未更改：" + AudioFailurePresentation.Describe(exception, "请检查本机存储后重试") + "。");
        }
    }

    /// <summary>
    /// A new rule plays at random from its own playback library, starting with the seeded initial
    /// audio, on the global playback devices, frozen as the first device currently in use.
    /// </summary>
    private SoundResponseRuleDraft CreateNewRuleDraft() =>
        new(
            string.Empty,
            true,
            1,
            "sound-response-v1",
            new SoundResponseTriggerDefinition(new HashSet<SoundResponseTriggerPath> { SoundResponseTriggerPath.FastDsp }),
            new SoundResponseActionDefinition(
                SoundResponsePlaybackLibrary.RandomAssetIdentity,
                OutputDevices?.Devices.FirstOrDefault(static device => device.IsApplied)?.EndpointIdentity ?? string.Empty,
                SoundResponseOutputEndpointSettingsDefaults.DefaultApplicationVolume,
                SoundResponsePlaybackMode.Once,
                null,
                null,
                TimeSpan.Zero,
                SoundResponseQueueValidityPolicy.Default,
                SoundResponseMonitoringPolicy.ContinueAndMark,
                SoundResponseConcurrencyPolicy.SingleByPriority)
            {
                PlaybackLibraryAssetIdentities = NewRulePlaybackLibraryAssetIdentities,
                OutputEndpointSelectionMode = SoundResponseOutputEndpointSelectionMode.GlobalDefault
            });

    private void SetEditor(SoundResponseRuleEditorViewModel? editor)
    {
        if (_editor is not null)
        {
            _editor.PropertyChanged -= Editor_OnPropertyChanged;
        }

        _editor = editor;
        if (_editor is not null)
        {
            _editor.PropertyChanged += Editor_OnPropertyChanged;
        }

        OnPropertyChanged(nameof(Editor));
        RefreshEditorDraft();
    }

    private void Editor_OnPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (ReferenceEquals(sender, _editor))
        {
            RefreshEditorDraft();
        }
    }

    private void RefreshEditorDraft()
    {
        _editorDraft = _editor is not null && _editor.TryBuildDraft(out SoundResponseRuleDraft? draft, out _)
            ? draft
            : null;
        OnPropertyChanged(nameof(EditorDraft));
        OnPropertyChanged(nameof(CanSaveEditor));
    }

    private void SetSavePending(bool isPending)
    {
        _isSavePending = isPending;
        OnPropertyChanged(nameof(IsSavePending));
        OnPropertyChanged(nameof(CanSaveEditor));
    }

    private void SetStatus(string? text)
    {
        _statusText = text?.Trim() ?? string.Empty;
        OnPropertyChanged(nameof(StatusText));
    }

    private void RaiseArmingChanged()
    {
        foreach (SoundResponseRuleListItemViewModel rule in _rules)
        {
            rule.ApplyArming(IsArmed);
        }

        OnPropertyChanged(nameof(IsArmed));
        OnPropertyChanged(nameof(ShouldOfferResponseStop));
    }
}
