using System.Collections.ObjectModel;
using System.ComponentModel;
using ValdeNo.Application.SoundResponse;
using ValdeNo.Core.SoundResponse;

namespace ValdeNo.Presentation.ViewModels;

/// <summary>
/// Sound-response panel: the saved rules, the rule being edited and its save, arming of the
/// response session, and the playback-device section. Arming only ever follows a user request or
/// an automatic restore whose intent token is still current; any user arming change voids a
/// captured restore intent.
/// </summary>
public sealed class SoundResponseViewModel : ObservableObject
{
    private readonly ISoundResponseConfigurationService _configuration;
    private readonly ISoundResponseSessionControl _session;
    private readonly ISoundResponseCaptureProfileControl? _captureProfileControl;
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
        SoundResponseAssetLibraryViewModel? assetLibrary = null,
        ISoundResponseCaptureProfileControl? captureProfileControl = null,
        SoundResponseOutputDevicesViewModel? outputDevices = null)
    {
        _configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
        _session = session ?? throw new ArgumentNullException(nameof(session));
        _captureProfileControl = captureProfileControl;
        AssetLibrary = assetLibrary;
        OutputDevices = outputDevices;
        Rules = new ReadOnlyObservableCollection<SoundResponseRuleListItemViewModel>(_rules);
        _captureProfile = captureProfileControl?.CurrentProfile;
    }

    public ReadOnlyObservableCollection<SoundResponseRuleListItemViewModel> Rules { get; }

    public SoundResponseAssetLibraryViewModel? AssetLibrary { get; }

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
