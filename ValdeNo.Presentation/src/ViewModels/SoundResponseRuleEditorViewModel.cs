/*
 * Edits one sound-response rule as bindable state. The constructor unpacks a
 * SoundResponseRuleDraft into text, flag and selection fields. Every property change goes through
 * Set, SetOutput, SetSpecificMonitoringMode or a custom setter, and each of these marks the editor
 * dirty and calls Revalidate. Revalidate runs TryBuildDraft, which parses all fields back into a
 * trigger and an action and turns any parsing or validation failure into ValidationText. The
 * guided sound-category and threshold inputs call EnsureResponseRuleShape, which rewrites many
 * trigger fields into one fixed shape. Output-endpoint confirmation is kept separately and is
 * dropped whenever output routing changes.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using ValdeNo.Application.Classification;
using ValdeNo.Application.SoundResponse;
using ValdeNo.Core.SoundResponse;

namespace ValdeNo.Presentation.ViewModels;

/// <summary>
/// Holds every rule field as raw user input, usually text, and only turns it into domain objects
/// when a draft is built. Invalid input is therefore kept as typed, and shows up as validation text
/// instead of being rejected by a setter.
/// </summary>
public sealed class SoundResponseRuleEditorViewModel : ObservableObject
{
    /// <summary>
    /// Built once per process from the display-label catalog and shared by all editor instances.
    /// The constructor resolves a saved raw class index against it, RefreshRawClassFilter searches
    /// it, and AvailableRawClasses exposes it.
    /// </summary>
    private static readonly ReadOnlyCollection<SoundResponseRawClassOption> RawClasses = new(
        YamNetChineseDisplayLabelCatalog.Entries
            .Select(entry => new SoundResponseRawClassOption(
                entry.SourceClassIndex,
                entry.SourceLabel,
                entry.ChineseLabel))
            .ToList());

    /// <summary>
    /// The mutable collections are private and the UI only sees the read-only wrappers created in
    /// the constructor. Entries in _selectedSoundCategories are the same option instances that sit
    /// in _availableSoundCategories. This lets IsSelected on an option and membership in the
    /// selected list be kept in step.
    /// </summary>
    private readonly ObservableCollection<SoundResponseRawClassOption> _filteredRawClasses = new();
    private readonly ObservableCollection<SoundResponseCategoryOptionViewModel> _availableSoundCategories = new();
    private readonly ReadOnlyObservableCollection<SoundResponseRawClassOption> _readOnlyFilteredRawClasses;
    private readonly ReadOnlyObservableCollection<SoundResponseCategoryOptionViewModel> _readOnlyAvailableSoundCategories;
    private readonly ObservableCollection<SoundResponseCategoryOptionViewModel> _selectedSoundCategories = new();
    private readonly ReadOnlyObservableCollection<SoundResponseCategoryOptionViewModel> _readOnlySelectedSoundCategories;
    /// <summary>
    /// Taken from the trigger's saved identity, or else from the identity passed to the
    /// constructor. When it is null, BuildTrigger refuses any rule that uses a semantic path.
    /// </summary>
    private readonly SoundResponseSemanticIdentity? _frozenSemanticIdentity;
    /// <summary>
    /// Kept unchanged so AssetIdentityStatusText can compare it ordinally with the current asset
    /// identity.
    /// </summary>
    private readonly string _originalAssetIdentity;
    /// <summary>
    /// Replaced only by SetPlaybackLibraryAssetIdentities, and passed through unchanged into the
    /// built action.
    /// </summary>
    private IReadOnlyList<string>? _playbackLibraryAssetIdentities;
    /// <summary>
    /// IsManualTestAvailable is derived from whether this text is empty, and
    /// ManualTestUnavailableText exposes it directly.
    /// </summary>
    private readonly string _manualTestUnavailableText =
        "当前无法使用试听功能；请先确认响应声音和播放设备。";
    /// <summary>
    /// Set by ApplyConfirmedOutputEndpoints, and cleared by SetOutput and
    /// InvalidateOutputConfirmation. BuildAction writes it into the action either as one endpoint
    /// or as a set, depending on its count.
    /// </summary>
    private SoundResponseConfirmedEndpointSet? _lastConfirmedOutputEndpoints;
    /// <summary>
    /// Read from the loaded action and written back into every built action. No member of this
    /// class changes it.
    /// </summary>
    private readonly SoundResponseExportDisplayPolicy _preservedExportDisplayPolicy;
    private string _name = string.Empty;
    private bool _enabled;
    private int _priority;
    private bool _useFastDsp;
    private bool _useProductCategory;
    private bool _useRawYamNet;
    private bool _useCombined;
    private bool _fastSingleImpact;
    private bool _fastRepeatedImpact;
    private bool _fastSustainedThreshold;
    private bool _fastLoudnessStarted;
    private bool _fastLoudnessEnded;
    private bool _fastUserDefined;
    private SoundResponseProductCategory? _productCategory;
    private SoundResponseRawClassOption? _selectedRawClass;
    private string _rawClassSearchText = string.Empty;
    private SoundResponseTriggerCombination _combination;
    private SoundResponseExecutionMode _executionMode;
    /// <summary>
    /// The numeric and duration fields below hold text exactly as typed. They are parsed with the
    /// invariant culture only inside BuildTrigger and BuildAction, so a comma decimal separator
    /// fails validation.
    /// </summary>
    private string _minimumConfidenceText = string.Empty;
    private string _minimumLoudnessText = string.Empty;
    private string _userDefinedCenterEstimateDbaText = string.Empty;
    private string _userDefinedMinimumDurationSecondsText = string.Empty;
    private string _userDefinedReleaseHysteresisDbaText = string.Empty;
    private string _userDefinedReleaseDurationSecondsText = string.Empty;
    /// <summary>
    /// _minimumOccurrences and _responseOccurrenceCountText describe the same count. The numeric
    /// setter always rewrites the text, but the text setter updates the number only when the text
    /// parses to a value from 1 to 999.
    /// </summary>
    private int _minimumOccurrences;
    private string _responseOccurrenceCountText = string.Empty;
    private string _occurrenceWindowSecondsText = string.Empty;
    private string _minimumDurationSecondsText = string.Empty;
    private string? _sequenceFirstConditionId = string.Empty;
    private string? _sequenceSecondConditionId = string.Empty;
    private string _sequenceWindowSecondsText = string.Empty;
    private bool _scheduleEnabled;
    private bool _monday;
    private bool _tuesday;
    private bool _wednesday;
    private bool _thursday;
    private bool _friday;
    private bool _saturday;
    private bool _sunday;
    /// <summary>
    /// These defaults are used when the loaded trigger has no schedule, so that enabling the
    /// schedule starts from a full-day range.
    /// </summary>
    private string _scheduleStartText = "00:00";
    private string _scheduleEndText = "23:59";
    private string _windowsTimeZoneId;
    /// <summary>
    /// A loaded stability condition overrides this default of 1 required window.
    /// </summary>
    private int _semanticRequiredWindows = 1;
    private string _semanticWindowSecondsText = string.Empty;
    private SoundResponseSemanticStabilityMode _semanticStabilityMode;
    private SoundResponseSemanticPresenceRequirement _semanticPresenceRequirement;
    private string _semanticConfirmationSecondsText = string.Empty;
    private string _inputEndpointIdentity = string.Empty;
    private string _monitoringModesText = string.Empty;
    /// <summary>
    /// True means no monitoring-mode restriction, and BuildMonitoringModes then returns null. When
    /// it is false, at least one of the three specific flags must be set, or the build fails.
    /// </summary>
    private bool _allMonitoringModes = true;
    private bool _monitoringDaily;
    private bool _monitoringNight;
    private bool _monitoringAway;
    private SoundResponseHomeActivityPolicy _homeActivityPolicy;
    private string _assetIdentity;
    private string _requestedOutputEndpoint;
    private double _requestedApplicationVolume;
    private SoundResponseOutputEndpointSelectionMode _outputSelectionMode;
    private SoundResponseEndpointFallbackPolicy _fallbackPolicy;
    private SoundResponsePlaybackMode _playbackMode;
    private string _fixedDurationSecondsText = string.Empty;
    private string _fixedLoopCountText = string.Empty;
    private string _fadeInSecondsText = "0";
    private string _fadeOutSecondsText = "0";
    private string _cooldownSecondsText = "0";
    private string _queueValiditySecondsText = "0";
    private SoundResponseRetriggerPolicy _retriggerPolicy;
    private string _dailyActivationLimitText = string.Empty;
    private string _dailyLimitWindowsTimeZoneId;
    private SoundResponseMonitoringPolicy _monitoringPolicy;
    private SoundResponseConcurrencyPolicy _concurrencyPolicy;
    private SoundResponseInputDropoutPlaybackPolicy _inputDropoutPlaybackPolicy;
    private SoundResponsePauseMonitoringResumePolicy _pauseMonitoringResumePolicy;
    /// <summary>
    /// Written only by Revalidate. An empty _validationText is what makes CanSave true.
    /// </summary>
    private string _validationText = string.Empty;
    private string _warningText = string.Empty;
    private bool _hasUnsavedChanges;
    /// <summary>
    /// Incremented only for user edits. Output confirmation changes mark the editor dirty without
    /// bumping this value.
    /// </summary>
    private long _editVersion;

    /// <summary>
    /// A null draft throws at once. Every other field is copied or formatted from the draft, and
    /// Revalidate runs at the end so the validation and warning text describe the loaded rule right
    /// away.
    /// </summary>
    public SoundResponseRuleEditorViewModel(
        SoundResponseRuleDraft draft,
        SoundResponseSemanticIdentity? availableSemanticIdentity = null)
    {
        ArgumentNullException.ThrowIfNull(draft);
        // The read-only wrappers must exist before RefreshRawClassFilter and the category loop
        // below fill the backing collections.
        _readOnlyFilteredRawClasses = new ReadOnlyObservableCollection<SoundResponseRawClassOption>(
            _filteredRawClasses);
        _readOnlyAvailableSoundCategories =
            new ReadOnlyObservableCollection<SoundResponseCategoryOptionViewModel>(
                _availableSoundCategories);
        _readOnlySelectedSoundCategories =
            new ReadOnlyObservableCollection<SoundResponseCategoryOptionViewModel>(
                _selectedSoundCategories);

        _name = draft.Name;
        _enabled = draft.Enabled;
        _priority = draft.Priority;
        var trigger = draft.Trigger;
        // Each accepted trigger path becomes its own checkbox flag. BuildTrigger later rebuilds
        // the path set from these four flags.
        _useFastDsp = trigger.AcceptedPaths.Contains(SoundResponseTriggerPath.FastDsp);
        _useProductCategory = trigger.AcceptedPaths.Contains(
            SoundResponseTriggerPath.ProductCategory);
        _useRawYamNet = trigger.AcceptedPaths.Contains(SoundResponseTriggerPath.RawYamNet);
        _useCombined = trigger.AcceptedPaths.Contains(SoundResponseTriggerPath.Combined);
        // When the trigger has no fast DSP condition, an empty set is used, so all six fast-event
        // flags start false.
        var fastEventKinds = trigger.FastDspCondition?.FrozenEventKinds
                             ?? new HashSet<SoundResponseFastEventKind>();
        _fastSingleImpact = fastEventKinds.Contains(SoundResponseFastEventKind.SingleImpactOne);
        _fastRepeatedImpact = fastEventKinds.Contains(SoundResponseFastEventKind.RepeatedImpact);
        _fastSustainedThreshold = fastEventKinds.Contains(
            SoundResponseFastEventKind.SustainedThreshold);
        _fastLoudnessStarted = fastEventKinds.Contains(SoundResponseFastEventKind.LoudnessEventStarted);
        _fastLoudnessEnded = fastEventKinds.Contains(SoundResponseFastEventKind.LoudnessEventEnded);
        _fastUserDefined = fastEventKinds.Contains(SoundResponseFastEventKind.UserDefined);
        // Names that do not parse as a product category become null and are dropped by OfType. For
        // example, the names Human and Bogus give the set {Human}.
        var persistedProductCategories = trigger.ProductCategories
            .Select(categoryName => Enum.TryParse<SoundResponseProductCategory>(
                categoryName,
                out var category)
                ? category
                : (SoundResponseProductCategory?)null)
            .OfType<SoundResponseProductCategory>()
            .ToHashSet();
        // The single ProductCategory field is used only when the list yields no valid category, so
        // the list takes precedence whenever it holds any valid name.
        if (persistedProductCategories.Count == 0
            && Enum.TryParse<SoundResponseProductCategory>(trigger.ProductCategory, out var category))
        {
            persistedProductCategories.Add(category);
        }

        // New option instances are created for each editor. The selected list is filled in catalog
        // order, whatever order the persisted names had.
        foreach (var option in CreateSoundCategoryOptions())
        {
            option.IsSelected = persistedProductCategories.Contains(option.Category);
            _availableSoundCategories.Add(option);
            if (option.IsSelected)
            {
                _selectedSoundCategories.Add(option);
            }
        }

        // The single-category view is always the first selected category, or null when none are
        // selected.
        _productCategory = _selectedSoundCategories.FirstOrDefault()?.Category;
        // A saved index that is not in the catalog leaves the selection null. With UseRawYamNet
        // set, that null then fails validation.
        _selectedRawClass = trigger.RawSourceClassIndex is { } index
            ? RawClasses.FirstOrDefault(item => item.SourceClassIndex == index)
            : null;
        // The search text is still empty here, so the filtered list receives every catalog entry.
        RefreshRawClassFilter();
        _combination = trigger.Combination;
        _executionMode = trigger.ExecutionMode;
        _minimumConfidenceText = FormatOptionalNumber(trigger.MinimumConfidence);
        _minimumLoudnessText = FormatOptionalNumber(trigger.MinimumLoudnessDba);
        // With no user-defined condition saved, the threshold field is pre-filled from the
        // trigger's minimum loudness. It stays blank only when both values are absent.
        _userDefinedCenterEstimateDbaText = FormatOptionalNumber(
            trigger.UserDefinedDbaCondition?.MinimumCenterEstimateDba
            ?? trigger.MinimumLoudnessDba);
        _userDefinedMinimumDurationSecondsText = FormatOptionalSeconds(
            trigger.UserDefinedDbaCondition?.MinimumDuration);
        _userDefinedReleaseHysteresisDbaText = FormatOptionalNumber(
            trigger.UserDefinedDbaCondition?.ReleaseHysteresisDba);
        _userDefinedReleaseDurationSecondsText = FormatOptionalSeconds(
            trigger.UserDefinedDbaCondition?.ReleaseDuration);
        _minimumOccurrences = trigger.MinimumOccurrences;
        // Both forms of the count start from the same persisted value. That value is written as
        // text even if it lies outside 1 to 999, and validation then reports it.
        _responseOccurrenceCountText =
            trigger.MinimumOccurrences.ToString(CultureInfo.InvariantCulture);
        _occurrenceWindowSecondsText = FormatOptionalSeconds(trigger.OccurrenceWindow);
        _minimumDurationSecondsText = FormatSeconds(trigger.MinimumDuration);
        _sequenceFirstConditionId = trigger.Sequence?.FirstConditionId ?? string.Empty;
        _sequenceSecondConditionId = trigger.Sequence?.SecondConditionId ?? string.Empty;
        _sequenceWindowSecondsText = FormatOptionalSeconds(trigger.Sequence?.Window);
        // Without a schedule, all day flags are false, the times show 00:00 and 23:59, and the
        // time zone falls back to the local zone id.
        _scheduleEnabled = trigger.Schedule is not null;
        _monday = trigger.Schedule?.Days.Contains(DayOfWeek.Monday) == true;
        _tuesday = trigger.Schedule?.Days.Contains(DayOfWeek.Tuesday) == true;
        _wednesday = trigger.Schedule?.Days.Contains(DayOfWeek.Wednesday) == true;
        _thursday = trigger.Schedule?.Days.Contains(DayOfWeek.Thursday) == true;
        _friday = trigger.Schedule?.Days.Contains(DayOfWeek.Friday) == true;
        _saturday = trigger.Schedule?.Days.Contains(DayOfWeek.Saturday) == true;
        _sunday = trigger.Schedule?.Days.Contains(DayOfWeek.Sunday) == true;
        _scheduleStartText = (trigger.Schedule?.Start ?? new TimeOnly(0, 0))
            .ToString("HH:mm", CultureInfo.InvariantCulture);
        _scheduleEndText = (trigger.Schedule?.End ?? new TimeOnly(23, 59))
            .ToString("HH:mm", CultureInfo.InvariantCulture);
        _windowsTimeZoneId = trigger.Schedule?.WindowsTimeZoneId ?? TimeZoneInfo.Local.Id;
        // Without a stability condition, one required window and the Disabled mode are used. In
        // Disabled mode BuildTrigger ignores the window text.
        _semanticRequiredWindows = trigger.SemanticStability?.RequiredWindows ?? 1;
        _semanticWindowSecondsText = FormatOptionalSeconds(trigger.SemanticStability?.Window);
        _semanticStabilityMode = trigger.SemanticStability?.Mode
            ?? SoundResponseSemanticStabilityMode.Disabled;
        _semanticPresenceRequirement = trigger.SemanticPresenceRequirement;
        _semanticConfirmationSecondsText = FormatOptionalSeconds(
            trigger.SemanticConfirmationWindow);
        _inputEndpointIdentity = trigger.InputEndpointIdentity ?? string.Empty;
        var monitoringModes = trigger.MonitoringModes;
        // A null or empty mode list means all modes. Otherwise the modes are normalized,
        // deduplicated and shown sorted ordinally, joined by a comma and a space. For example,
        // night and daily display as "daily, night".
        var normalizedMonitoringModes = monitoringModes is { Count: > 0 }
            ? monitoringModes
                .Select(SoundResponseProductionTriggerCapabilities.NormalizeMonitoringMode)
                .ToHashSet(StringComparer.Ordinal)
            : null;
        _allMonitoringModes = normalizedMonitoringModes is null;
        _monitoringDaily = normalizedMonitoringModes?.Contains("daily") == true;
        _monitoringNight = normalizedMonitoringModes?.Contains("night") == true;
        _monitoringAway = normalizedMonitoringModes?.Contains("away") == true;
        _monitoringModesText = normalizedMonitoringModes is null
            ? string.Empty
            : string.Join(
                ", ",
                normalizedMonitoringModes.OrderBy(item => item, StringComparer.Ordinal));
        _homeActivityPolicy = trigger.HomeActivityPolicy;
        // The trigger's own identity is preferred, so a saved rule keeps its identity even when a
        // different one is offered now.
        _frozenSemanticIdentity = trigger.SemanticIdentity ?? availableSemanticIdentity;

        var action = draft.Action;
        // The original identity is fixed here, while _assetIdentity can change.
        // AssetIdentityStatusText compares the two.
        _originalAssetIdentity = action.AssetIdentity;
        _assetIdentity = action.AssetIdentity;
        _playbackLibraryAssetIdentities = action.PlaybackLibraryAssetIdentities;
        _requestedOutputEndpoint = action.RequestedOutputEndpoint;
        _requestedApplicationVolume = action.RequestedApplicationVolume;
        _outputSelectionMode = action.OutputEndpointSelectionMode;
        _fallbackPolicy = action.AllowedEndpointFallback;
        _playbackMode = action.PlaybackMode;
        _fixedDurationSecondsText = FormatOptionalSeconds(action.FixedDuration);
        // Absent optional counts become empty text, which the parsers read back as null.
        _fixedLoopCountText = action.FixedLoopCount?.ToString(CultureInfo.InvariantCulture)
                              ?? string.Empty;
        _fadeInSecondsText = FormatSeconds(action.FadeIn);
        _fadeOutSecondsText = FormatSeconds(action.FadeOut);
        _cooldownSecondsText = FormatSeconds(action.Cooldown);
        _queueValiditySecondsText = FormatSeconds(action.QueueValidity);
        _retriggerPolicy = action.RetriggerPolicy;
        _monitoringPolicy = action.MonitoringPolicy;
        _concurrencyPolicy = action.ConcurrencyPolicy;
        _inputDropoutPlaybackPolicy = action.InputDropoutPlaybackPolicy;
        _pauseMonitoringResumePolicy = action.PauseMonitoringResumePolicy;
        _dailyActivationLimitText = action.DailyActivationLimit?.ToString(CultureInfo.InvariantCulture)
                                    ?? string.Empty;
        // A loaded null time zone becomes the local zone id. BuildAction uses it only when a daily
        // limit is set.
        _dailyLimitWindowsTimeZoneId = action.DailyLimitWindowsTimeZoneId
                                       ?? TimeZoneInfo.Local.Id;
        _lastConfirmedOutputEndpoints = action.EffectiveConfirmedOutputEndpoints;
        _preservedExportDisplayPolicy = action.ExportDisplayPolicy;

        // Both commands receive the option view model as their parameter and ignore anything else.
        AddSoundCategoryCommand = new RelayCommand(AddSoundCategory);
        RemoveSoundCategoryCommand = new RelayCommand(RemoveSoundCategory);
        Revalidate();
    }

    public static IReadOnlyList<SoundResponseRawClassOption> AvailableRawClasses => RawClasses;

    public ReadOnlyObservableCollection<SoundResponseRawClassOption> FilteredRawClasses =>
        _readOnlyFilteredRawClasses;

    public ReadOnlyObservableCollection<SoundResponseCategoryOptionViewModel>
        AvailableSoundCategories => _readOnlyAvailableSoundCategories;

    public ReadOnlyObservableCollection<SoundResponseCategoryOptionViewModel>
        SelectedSoundCategories => _readOnlySelectedSoundCategories;

    /// <summary>
    /// This and SelectedSoundCategorySummary are recomputed on each read.
    /// NotifySoundCategorySelectionChanged raises their names after every selection change.
    /// </summary>
    public bool HasSelectedSoundCategories => _selectedSoundCategories.Count > 0;

    /// <summary>
    /// For example, with Human and Animal selected, the summary reads the count 2 followed by their
    /// display names joined with the Chinese enumeration comma.
    /// </summary>
    public string SelectedSoundCategorySummary => _selectedSoundCategories.Count == 0
        ? "尚未选择要响应的声音种类"
        : $"已选择 {_selectedSoundCategories.Count} 类：{string.Join("、", _selectedSoundCategories.Select(item => item.DisplayName))}";

    /// <summary>
    /// These enum value arrays feed selection lists and are the same for every instance.
    /// </summary>
    public static Array ProductCategories => Enum.GetValues<SoundResponseProductCategory>();
    public static Array Combinations => Enum.GetValues<SoundResponseTriggerCombination>();
    public static Array ExecutionModes => Enum.GetValues<SoundResponseExecutionMode>();
    public static Array StabilityModes => Enum.GetValues<SoundResponseSemanticStabilityMode>();
    public static Array PresenceRequirements => Enum.GetValues<SoundResponseSemanticPresenceRequirement>();
    public static Array OutputSelectionModes => Enum.GetValues<SoundResponseOutputEndpointSelectionMode>();
    public static Array FallbackPolicies => Enum.GetValues<SoundResponseEndpointFallbackPolicy>();
    public static Array PlaybackModes => Enum.GetValues<SoundResponsePlaybackMode>();
    public static Array RetriggerPolicies => Enum.GetValues<SoundResponseRetriggerPolicy>();
    public static Array MonitoringPolicies => Enum.GetValues<SoundResponseMonitoringPolicy>();
    public static Array ConcurrencyPolicies => Enum.GetValues<SoundResponseConcurrencyPolicy>();
    public static Array InputDropoutPolicies =>
        Enum.GetValues<SoundResponseInputDropoutPlaybackPolicy>();
    public static Array PauseResumePolicies =>
        Enum.GetValues<SoundResponsePauseMonitoringResumePolicy>();

    public RelayCommand AddSoundCategoryCommand { get; }
    public RelayCommand RemoveSoundCategoryCommand { get; }

    /// <summary>
    /// Simple properties go through Set, so each real change marks the editor dirty and revalidates
    /// the whole rule.
    /// </summary>
    public string Name { get => _name; set => Set(ref _name, value); }
    /// <summary>
    /// There is no setter, so the loaded enabled state is carried unchanged into every built draft.
    /// </summary>
    public bool Enabled { get => _enabled; }
    public int Priority { get => _priority; set => Set(ref _priority, value); }
    public bool UseFastDsp { get => _useFastDsp; set => Set(ref _useFastDsp, value); }
    public bool UseProductCategory
    {
        get => _useProductCategory;
        set => Set(ref _useProductCategory, value);
    }
    public bool UseRawYamNet { get => _useRawYamNet; set => Set(ref _useRawYamNet, value); }
    public bool UseCombined { get => _useCombined; set => Set(ref _useCombined, value); }
    public bool FastSingleImpact { get => _fastSingleImpact; set => Set(ref _fastSingleImpact, value); }
    public bool FastRepeatedImpact { get => _fastRepeatedImpact; set => Set(ref _fastRepeatedImpact, value); }
    public bool FastSustainedThreshold { get => _fastSustainedThreshold; set => Set(ref _fastSustainedThreshold, value); }
    public bool FastLoudnessStarted { get => _fastLoudnessStarted; set => Set(ref _fastLoudnessStarted, value); }
    public bool FastLoudnessEnded { get => _fastLoudnessEnded; set => Set(ref _fastLoudnessEnded, value); }
    public bool FastUserDefined { get => _fastUserDefined; set => Set(ref _fastUserDefined, value); }

    /// <summary>
    /// Offers a single-category view over the multi-select list. Assigning a category replaces the
    /// whole selection with just that category, and assigning null clears it.
    /// </summary>
    public SoundResponseProductCategory? ProductCategory
    {
        get => _productCategory;
        set
        {
            // Returns early when nothing would change. For example, with Human and Animal
            // selected, _productCategory is Human and Human is in the list, so setting Human keeps
            // both categories. Setting Animal instead passes this test and collapses the selection
            // to Animal alone.
            if (_productCategory == value
                && (_selectedSoundCategories.Count <= 1
                    || value is not null
                       && _selectedSoundCategories.Any(item => item.Category == value)))
            {
                return;
            }

            // Clears the selected state on every option except the chosen one before the list is
            // rebuilt, so the flags and the list stay consistent.
            foreach (var option in _availableSoundCategories)
            {
                option.IsSelected = value is not null && option.Category == value;
            }

            _selectedSoundCategories.Clear();
            if (value is { } category)
            {
                var option = _availableSoundCategories.FirstOrDefault(
                    item => item.Category == category);
                if (option is not null)
                {
                    _selectedSoundCategories.Add(option);
                }
            }

            _productCategory = value;
            // The category path flag follows whether a category is selected. UseProductCategory is
            // raised separately because its field is written directly.
            _useProductCategory = value is not null;
            MarkChanged();
            OnPropertyChanged(nameof(ProductCategory));
            OnPropertyChanged(nameof(UseProductCategory));
            NotifySoundCategorySelectionChanged();
            // Only a non-null category applies the guided shape. Clearing to null does not reset
            // the semantic settings, unlike RemoveSoundCategory.
            if (value is not null)
            {
                EnsureResponseRuleShape();
            }

            Revalidate();
        }
    }

    public SoundResponseRawClassOption? SelectedRawClass
    {
        get => _selectedRawClass;
        set => Set(ref _selectedRawClass, value);
    }

    /// <summary>
    /// Changing the search only refreshes the filtered list. It neither marks the rule changed nor
    /// revalidates, because the search text is not part of the rule.
    /// </summary>
    public string RawClassSearchText
    {
        get => _rawClassSearchText;
        set
        {
            if (!SetProperty(ref _rawClassSearchText, value ?? string.Empty))
            {
                return;
            }

            RefreshRawClassFilter();
        }
    }

    public SoundResponseTriggerCombination Combination
    {
        get => _combination;
        set => Set(ref _combination, value);
    }
    public SoundResponseExecutionMode ExecutionMode
    {
        get => _executionMode;
        set => Set(ref _executionMode, value);
    }
    public string MinimumConfidenceText
    {
        get => _minimumConfidenceText;
        set => Set(ref _minimumConfidenceText, value);
    }
    public string MinimumLoudnessText
    {
        get => _minimumLoudnessText;
        set => Set(ref _minimumLoudnessText, value);
    }
    /// <summary>
    /// Shares its backing field with UserDefinedCenterEstimateDbaText and raises that name too.
    /// Unlike the plain property, it also applies the guided shape, which turns on the fast
    /// user-defined condition that reads this value.
    /// </summary>
    public string ResponseThresholdDbaText
    {
        get => _userDefinedCenterEstimateDbaText;
        set
        {
            if (!SetProperty(ref _userDefinedCenterEstimateDbaText, value ?? string.Empty))
            {
                return;
            }

            MarkChanged();
            OnPropertyChanged(nameof(UserDefinedCenterEstimateDbaText));
            EnsureResponseRuleShape();
            Revalidate();
        }
    }
    public string UserDefinedCenterEstimateDbaText
    {
        get => _userDefinedCenterEstimateDbaText;
        set => Set(ref _userDefinedCenterEstimateDbaText, value);
    }
    public string UserDefinedMinimumDurationSecondsText
    {
        get => _userDefinedMinimumDurationSecondsText;
        set => Set(ref _userDefinedMinimumDurationSecondsText, value);
    }
    public string UserDefinedReleaseHysteresisDbaText
    {
        get => _userDefinedReleaseHysteresisDbaText;
        set => Set(ref _userDefinedReleaseHysteresisDbaText, value);
    }
    public string UserDefinedReleaseDurationSecondsText
    {
        get => _userDefinedReleaseDurationSecondsText;
        set => Set(ref _userDefinedReleaseDurationSecondsText, value);
    }
    /// <summary>
    /// Routes into ResponseOccurrenceCount, so both names share the same clamping and text syncing.
    /// </summary>
    public int MinimumOccurrences
    {
        get => _minimumOccurrences;
        set => ResponseOccurrenceCount = value;
    }

    public int ResponseOccurrenceCount
    {
        get => _minimumOccurrences;
        set
        {
            // Out-of-range values are clamped, not rejected. For example, 0 becomes 1 and 1500
            // becomes 999.
            var clamped = Math.Clamp(value, 1, 999);
            var changed = SetProperty(ref _minimumOccurrences, clamped);
            var text = clamped.ToString(CultureInfo.InvariantCulture);
            // The text is resynced even when the number is unchanged. If the text shows abc while
            // the count is 3, setting 3 rewrites the text to 3 and counts as a change.
            var textChanged = !string.Equals(_responseOccurrenceCountText, text, StringComparison.Ordinal);
            if (textChanged)
            {
                _responseOccurrenceCountText = text;
                OnPropertyChanged(nameof(ResponseOccurrenceCountText));
            }

            if (!changed && !textChanged)
            {
                return;
            }

            MarkChanged();
            OnPropertyChanged(nameof(MinimumOccurrences));
            // A count above 1 needs an occurrence window in BuildTrigger. A blank window is
            // therefore filled with 10 seconds, so raising the count alone does not make the rule
            // unsavable. An existing window is kept.
            if (clamped > 1 && string.IsNullOrWhiteSpace(_occurrenceWindowSecondsText))
            {
                _occurrenceWindowSecondsText = "10";
                OnPropertyChanged(nameof(OccurrenceWindowSecondsText));
            }

            OnPropertyChanged(nameof(ResponseOccurrenceSummary));
            EnsureResponseRuleShape();
            Revalidate();
        }
    }

    /// <summary>
    /// Invalid text is kept and still marks the rule changed. The number keeps its last valid
    /// value, the summary shows the range hint, and Revalidate reports the error because
    /// BuildTrigger parses the text, not the number.
    /// </summary>
    public string ResponseOccurrenceCountText
    {
        get => _responseOccurrenceCountText;
        set
        {
            var text = value ?? string.Empty;
            if (!SetProperty(ref _responseOccurrenceCountText, text))
            {
                return;
            }

            MarkChanged();
            if (TryParseResponseOccurrenceCount(text, out var count))
            {
                // The explicit name makes SetProperty raise ResponseOccurrenceCount.
                // MinimumOccurrences is raised separately only if the number actually changed.
                if (SetProperty(ref _minimumOccurrences, count, nameof(ResponseOccurrenceCount)))
                {
                    OnPropertyChanged(nameof(MinimumOccurrences));
                }

                if (count > 1 && string.IsNullOrWhiteSpace(_occurrenceWindowSecondsText))
                {
                    _occurrenceWindowSecondsText = "10";
                    OnPropertyChanged(nameof(OccurrenceWindowSecondsText));
                }

                // The guided shape is applied only for a count that parses. Typing invalid text
                // leaves the trigger flags alone.
                EnsureResponseRuleShape();
            }

            OnPropertyChanged(nameof(ResponseOccurrenceSummary));
            Revalidate();
        }
    }

    /// <summary>
    /// Changing the window changes the wording of the occurrence summary, so both the summary and
    /// the validation are refreshed.
    /// </summary>
    public string OccurrenceWindowSecondsText
    {
        get => _occurrenceWindowSecondsText;
        set
        {
            if (!SetProperty(ref _occurrenceWindowSecondsText, value ?? string.Empty))
            {
                return;
            }

            MarkChanged();
            OnPropertyChanged(nameof(ResponseOccurrenceSummary));
            Revalidate();
        }
    }

    public string ResponseOccurrenceSummary
    {
        get
        {
            // Reads the text rather than the number, so the summary agrees with what BuildTrigger
            // will parse. For example, a count of 3 with a window of 10 gives the sentence with 10
            // seconds and 3 times, while a blank window shows the unset wording.
            if (!TryParseResponseOccurrenceCount(_responseOccurrenceCountText, out var count))
            {
                return "请输入 1 到 999 的整数";
            }

            return count == 1
                ? "达到分贝条件 1 次即进入声音种类确认"
                : $"在 {(_occurrenceWindowSecondsText.Length == 0 ? "未设置" : $"{_occurrenceWindowSecondsText} 秒")}内达到分贝条件 {count} 次后确认声音种类";
        }
    }
    public string MinimumDurationSecondsText
    {
        get => _minimumDurationSecondsText;
        set => Set(ref _minimumDurationSecondsText, value);
    }
    public string? SequenceFirstConditionId
    {
        get => _sequenceFirstConditionId;
        set => Set(ref _sequenceFirstConditionId, value);
    }
    public string? SequenceSecondConditionId
    {
        get => _sequenceSecondConditionId;
        set => Set(ref _sequenceSecondConditionId, value);
    }
    public string SequenceWindowSecondsText
    {
        get => _sequenceWindowSecondsText;
        set => Set(ref _sequenceWindowSecondsText, value);
    }
    public bool ScheduleEnabled
    {
        get => _scheduleEnabled;
        set => Set(ref _scheduleEnabled, value);
    }
    public bool Monday { get => _monday; set => Set(ref _monday, value); }
    public bool Tuesday { get => _tuesday; set => Set(ref _tuesday, value); }
    public bool Wednesday { get => _wednesday; set => Set(ref _wednesday, value); }
    public bool Thursday { get => _thursday; set => Set(ref _thursday, value); }
    public bool Friday { get => _friday; set => Set(ref _friday, value); }
    public bool Saturday { get => _saturday; set => Set(ref _saturday, value); }
    public bool Sunday { get => _sunday; set => Set(ref _sunday, value); }
    public string ScheduleStartText
    {
        get => _scheduleStartText;
        set => Set(ref _scheduleStartText, value);
    }
    public string ScheduleEndText
    {
        get => _scheduleEndText;
        set => Set(ref _scheduleEndText, value);
    }
    public string WindowsTimeZoneId { get => _windowsTimeZoneId; set => Set(ref _windowsTimeZoneId, value); }
    public SoundResponseSemanticStabilityMode SemanticStabilityMode
    {
        get => _semanticStabilityMode;
        set => Set(ref _semanticStabilityMode, value);
    }
    public int SemanticRequiredWindows
    {
        get => _semanticRequiredWindows;
        set => Set(ref _semanticRequiredWindows, value);
    }
    public string SemanticWindowSecondsText
    {
        get => _semanticWindowSecondsText;
        set => Set(ref _semanticWindowSecondsText, value);
    }
    public SoundResponseSemanticPresenceRequirement SemanticPresenceRequirement
    {
        get => _semanticPresenceRequirement;
        set => Set(ref _semanticPresenceRequirement, value);
    }
    public string SemanticConfirmationSecondsText
    {
        get => _semanticConfirmationSecondsText;
        set => Set(ref _semanticConfirmationSecondsText, value);
    }
    public string InputEndpointIdentity
    {
        get => _inputEndpointIdentity;
        set => Set(ref _inputEndpointIdentity, value);
    }
    /// <summary>
    /// Typing a comma-separated list drives the three mode flags and the all-modes flag. An empty
    /// or blank list means all modes. BuildMonitoringModes reads only the flags, never this text.
    /// </summary>
    public string MonitoringModesText
    {
        get => _monitoringModesText;
        set
        {
            if (!SetProperty(ref _monitoringModesText, value ?? string.Empty))
            {
                return;
            }

            MarkChanged();
            var modes = ParseCsv(_monitoringModesText);
            _allMonitoringModes = modes is null;
            // The daily flag is matched after NormalizeMonitoringMode, while night and away are
            // matched against the trimmed entries as typed.
            _monitoringDaily = modes?.Select(
                    SoundResponseProductionTriggerCapabilities.NormalizeMonitoringMode)
                .Contains("daily") ?? false;
            _monitoringNight = modes?.Contains("night") ?? false;
            _monitoringAway = modes?.Contains("away") ?? false;
            OnPropertyChanged(nameof(AllMonitoringModes));
            OnPropertyChanged(nameof(MonitoringDaily));
            OnPropertyChanged(nameof(MonitoringNight));
            OnPropertyChanged(nameof(MonitoringAway));
            Revalidate();
        }
    }

    /// <summary>
    /// Turning all modes on clears the specific flags. Turning it off leaves them as they are, so
    /// if none is set BuildMonitoringModes reports an error.
    /// </summary>
    public bool AllMonitoringModes
    {
        get => _allMonitoringModes;
        set
        {
            if (!SetProperty(ref _allMonitoringModes, value))
            {
                return;
            }

            MarkChanged();
            if (value)
            {
                _monitoringDaily = false;
                _monitoringNight = false;
                _monitoringAway = false;
                OnPropertyChanged(nameof(MonitoringDaily));
                OnPropertyChanged(nameof(MonitoringNight));
                OnPropertyChanged(nameof(MonitoringAway));
            }

            Revalidate();
        }
    }

    public bool MonitoringDaily
    {
        get => _monitoringDaily;
        set => SetSpecificMonitoringMode(ref _monitoringDaily, value);
    }

    public bool MonitoringNight
    {
        get => _monitoringNight;
        set => SetSpecificMonitoringMode(ref _monitoringNight, value);
    }

    public bool MonitoringAway
    {
        get => _monitoringAway;
        set => SetSpecificMonitoringMode(ref _monitoringAway, value);
    }

    public SoundResponseHomeActivityPolicy HomeActivityPolicy
    {
        get => _homeActivityPolicy;
        set => Set(ref _homeActivityPolicy, value);
    }
    /// <summary>
    /// The asset identity goes through Set. AssetIdentityStatusText is refreshed by Revalidate, not
    /// here.
    /// </summary>
    public string AssetIdentity { get => _assetIdentity; set => Set(ref _assetIdentity, value); }
    public IReadOnlyList<string>? PlaybackLibraryAssetIdentities => _playbackLibraryAssetIdentities;
    /// <summary>
    /// The endpoint, selection mode and fallback policy go through SetOutput, so changing any of
    /// them drops the last confirmation. Volume and playback settings use Set and keep the
    /// confirmation.
    /// </summary>
    public string RequestedOutputEndpoint
    {
        get => _requestedOutputEndpoint;
        set => SetOutput(ref _requestedOutputEndpoint, value);
    }
    public double RequestedApplicationVolume
    {
        get => _requestedApplicationVolume;
        set => Set(ref _requestedApplicationVolume, value);
    }
    public SoundResponseOutputEndpointSelectionMode OutputSelectionMode
    {
        get => _outputSelectionMode;
        set => SetOutput(ref _outputSelectionMode, value);
    }
    public SoundResponseEndpointFallbackPolicy FallbackPolicy
    {
        get => _fallbackPolicy;
        set => SetOutput(ref _fallbackPolicy, value);
    }
    public SoundResponsePlaybackMode PlaybackMode
    {
        get => _playbackMode;
        set => Set(ref _playbackMode, value);
    }
    public string FixedDurationSecondsText
    {
        get => _fixedDurationSecondsText;
        set => Set(ref _fixedDurationSecondsText, value);
    }
    public string FixedLoopCountText
    {
        get => _fixedLoopCountText;
        set => Set(ref _fixedLoopCountText, value);
    }
    public string FadeInSecondsText { get => _fadeInSecondsText; set => Set(ref _fadeInSecondsText, value); }
    public string FadeOutSecondsText
    {
        get => _fadeOutSecondsText;
        set => Set(ref _fadeOutSecondsText, value);
    }
    public string CooldownSecondsText
    {
        get => _cooldownSecondsText;
        set => Set(ref _cooldownSecondsText, value);
    }
    public string QueueValiditySecondsText
    {
        get => _queueValiditySecondsText;
        set => Set(ref _queueValiditySecondsText, value);
    }
    public SoundResponseRetriggerPolicy RetriggerPolicy
    {
        get => _retriggerPolicy;
        set => Set(ref _retriggerPolicy, value);
    }
    public string DailyActivationLimitText
    {
        get => _dailyActivationLimitText;
        set => Set(ref _dailyActivationLimitText, value);
    }
    public string DailyLimitWindowsTimeZoneId
    {
        get => _dailyLimitWindowsTimeZoneId;
        set => Set(ref _dailyLimitWindowsTimeZoneId, value);
    }
    public SoundResponseMonitoringPolicy MonitoringPolicy
    {
        get => _monitoringPolicy;
        set => Set(ref _monitoringPolicy, value);
    }
    public SoundResponseConcurrencyPolicy ConcurrencyPolicy
    {
        get => _concurrencyPolicy;
        set => Set(ref _concurrencyPolicy, value);
    }
    public SoundResponseInputDropoutPlaybackPolicy InputDropoutPlaybackPolicy
    {
        get => _inputDropoutPlaybackPolicy;
        set => Set(ref _inputDropoutPlaybackPolicy, value);
    }
    public SoundResponsePauseMonitoringResumePolicy PauseMonitoringResumePolicy
    {
        get => _pauseMonitoringResumePolicy;
        set => Set(ref _pauseMonitoringResumePolicy, value);
    }
    /// <summary>
    /// Both texts depend only on fields. Revalidate re-raises them on every change, because the
    /// asset comparison can flip with each edit.
    /// </summary>
    public string SemanticIdentityStatusText => _frozenSemanticIdentity is null
        ? "未发现已验证的声音分类模型信息。新增或改为声音类型规则不能保存。"
        : "当前声音分类模型可用；切换声音类型仍会使用同一模型版本。";
    public string AssetIdentityStatusText => string.Equals(_assetIdentity, _originalAssetIdentity, StringComparison.Ordinal)
        ? "已保留这个响应声音的固定版本；每次播放前都会重新确认文件仍然可用。"
        : "响应声音已变化；保存前会重新确认所选文件。";
    public SoundResponseConfirmedEndpointSet? LastConfirmedOutputEndpoints =>
        _lastConfirmedOutputEndpoints;
    /// <summary>
    /// A single endpoint is exposed only when the set holds exactly one. With several, or none,
    /// this is null and callers must read LastConfirmedOutputEndpoints instead.
    /// </summary>
    public SoundResponseConfirmedEndpoint? LastConfirmedOutputEndpoint =>
        _lastConfirmedOutputEndpoints?.Count == 1
            ? _lastConfirmedOutputEndpoints.Endpoints[0]
            : null;
    public string OutputConfirmationStatusText => _lastConfirmedOutputEndpoints is null
        ? "尚未确认当前播放设备；保存规则时会自动确认。"
        : _lastConfirmedOutputEndpoints.Count == 1
            ? "已确认当前播放设备。"
            : $"已确认 {_lastConfirmedOutputEndpoints.Count} 个播放设备。";
    public string ValidationText => _validationText;
    public string WarningText => _warningText;
    /// <summary>
    /// Saving is allowed exactly when the last Revalidate built a valid draft.
    /// </summary>
    public bool CanSave => string.IsNullOrEmpty(_validationText);
    public bool HasUnsavedChanges => _hasUnsavedChanges;
    public long EditVersion => _editVersion;
    public bool IsManualTestAvailable => _manualTestUnavailableText.Length == 0;
    public string ManualTestUnavailableText => _manualTestUnavailableText;

    /// <summary>
    /// Only clears the dirty flag and leaves EditVersion untouched. Callers can compare EditVersion
    /// to tell whether further edits arrived after the draft they saved.
    /// </summary>
    public void AcceptChanges()
    {
        if (!_hasUnsavedChanges)
        {
            return;
        }

        _hasUnsavedChanges = false;
        OnPropertyChanged(nameof(HasUnsavedChanges));
    }

    /// <summary>
    /// Builds the trigger, then the action, then the draft, and only then runs each part's
    /// Validate. A failure at any step, including the draft constructor, lands in the same handler.
    /// Only argument, time-zone and format exceptions become validation text, and other exception
    /// types propagate to the caller.
    /// </summary>
    public bool TryBuildDraft(out SoundResponseRuleDraft? draft, out string validationText)
    {
        try
        {
            var trigger = BuildTrigger();
            var action = BuildAction();
            var built = new SoundResponseRuleDraft(
                Name.Trim(),
                Enabled,
                Priority,
                "sound-response-v1",
                trigger,
                action);
            trigger.Validate();
            action.Validate();
            draft = built;
            validationText = string.Empty;
            return true;
        }
        catch (Exception ex) when (ex is ArgumentException or TimeZoneNotFoundException
            or InvalidTimeZoneException or FormatException)
        {
            draft = null;
            // The failure is described through AudioFailurePresentation, with a fixed fallback
            // message, and prefixed with the cannot-save wording shown in the UI.
            validationText = "无法保存：" + AudioFailurePresentation.DescribeValidation(
                ex,
                "规则设置不完整或超出允许范围，请检查标红项目",
                nameof(TryBuildDraft));
            return false;
        }
    }

    /// <summary>
    /// Blank entries are dropped, and the rest are trimmed, deduplicated and sorted ordinally. For
    /// example, b with a leading space, a, an empty string and a again give a then b. A null
    /// current list always counts as a change, even for an empty input.
    /// </summary>
    public void SetPlaybackLibraryAssetIdentities(IEnumerable<string> assetIdentities)
    {
        ArgumentNullException.ThrowIfNull(assetIdentities);

        var normalized = assetIdentities
            .Where(identity => !string.IsNullOrWhiteSpace(identity))
            .Select(identity => identity.Trim())
            .Distinct(StringComparer.Ordinal)
            .OrderBy(identity => identity, StringComparer.Ordinal)
            .ToArray();
        // An ordinally equal sequence is treated as no change, so the editor is not marked dirty.
        if (_playbackLibraryAssetIdentities is not null
            && _playbackLibraryAssetIdentities.SequenceEqual(normalized, StringComparer.Ordinal))
        {
            return;
        }

        _playbackLibraryAssetIdentities = normalized;
        OnPropertyChanged(nameof(PlaybackLibraryAssetIdentities));
        MarkChanged();
        Revalidate();
    }

    /// <summary>
    /// The caller's member name is used as the property name. An unchanged value raises nothing,
    /// does not mark the rule changed and skips revalidation.
    /// </summary>
    private void Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (!SetProperty(ref field, value, name))
        {
            return;
        }

        MarkChanged();
        Revalidate();
    }

    /// <summary>
    /// Checking a specific mode switches off all modes. Unchecking one never switches all modes
    /// back on, so clearing every flag leaves a state that BuildMonitoringModes rejects.
    /// </summary>
    private void SetSpecificMonitoringMode(ref bool field, bool value, [CallerMemberName] string? name = null)
    {
        if (!SetProperty(ref field, value, name))
        {
            return;
        }

        MarkChanged();
        if (value && _allMonitoringModes)
        {
            _allMonitoringModes = false;
            OnPropertyChanged(nameof(AllMonitoringModes));
        }

        Revalidate();
    }

    /// <summary>
    /// Routing changes mark the rule unsaved without counting as a user edit. The stored
    /// confirmation is dropped because it no longer matches the requested output.
    /// </summary>
    private void SetOutput<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (!SetProperty(ref field, value, name))
        {
            return;
        }

        MarkChanged(isUserEdit: false);
        _lastConfirmedOutputEndpoints = null;
        OnPropertyChanged(nameof(LastConfirmedOutputEndpoint));
        OnPropertyChanged(nameof(LastConfirmedOutputEndpoints));
        OnPropertyChanged(nameof(OutputConfirmationStatusText));
        Revalidate();
    }

    public void ApplyConfirmedOutputEndpoint(SoundResponseConfirmedEndpoint confirmation)
    {
        ArgumentNullException.ThrowIfNull(confirmation);
        ApplyConfirmedOutputEndpoints(
            SoundResponseConfirmedEndpointSet.FromSingle(confirmation));
    }

    /// <summary>
    /// The set is validated first, so an invalid set throws to the caller and leaves the stored
    /// confirmation untouched. An equal set, by the set type's own Equals, is ignored without
    /// marking the rule changed.
    /// </summary>
    public void ApplyConfirmedOutputEndpoints(
        SoundResponseConfirmedEndpointSet confirmations)
    {
        ArgumentNullException.ThrowIfNull(confirmations);
        confirmations.Validate();
        if (Equals(_lastConfirmedOutputEndpoints, confirmations))
        {
            return;
        }

        _lastConfirmedOutputEndpoints = confirmations;
        MarkChanged(isUserEdit: false);
        OnPropertyChanged(nameof(LastConfirmedOutputEndpoint));
        OnPropertyChanged(nameof(LastConfirmedOutputEndpoints));
        OnPropertyChanged(nameof(OutputConfirmationStatusText));
        Revalidate();
    }

    /// <summary>
    /// Does nothing when there is no confirmation, so repeated calls do not mark the rule dirty.
    /// </summary>
    public void InvalidateOutputConfirmation()
    {
        if (_lastConfirmedOutputEndpoints is null)
        {
            return;
        }

        _lastConfirmedOutputEndpoints = null;
        MarkChanged(isUserEdit: false);
        OnPropertyChanged(nameof(LastConfirmedOutputEndpoint));
        OnPropertyChanged(nameof(LastConfirmedOutputEndpoints));
        OnPropertyChanged(nameof(OutputConfirmationStatusText));
        Revalidate();
    }

    /// <summary>
    /// User edits bump EditVersion every time. The dirty flag is set once and only raised on its
    /// first transition.
    /// </summary>
    private void MarkChanged(bool isUserEdit = true)
    {
        if (isUserEdit)
        {
            _editVersion++;
            OnPropertyChanged(nameof(EditVersion));
        }

        if (_hasUnsavedChanges)
        {
            return;
        }

        _hasUnsavedChanges = true;
        OnPropertyChanged(nameof(HasUnsavedChanges));
    }

    /// <summary>
    /// Every change rebuilds and validates the whole draft. Warnings are computed only for a valid
    /// draft; otherwise a fixed fix-errors message replaces them.
    /// </summary>
    private void Revalidate()
    {
        if (TryBuildDraft(out var draft, out var message))
        {
            _validationText = string.Empty;
            _warningText = SoundResponsePresentationText.DescribeWarnings(draft!);
        }
        else
        {
            _validationText = message;
            _warningText = "请先修正标红的内容";
        }

        OnPropertyChanged(nameof(ValidationText));
        OnPropertyChanged(nameof(WarningText));
        OnPropertyChanged(nameof(CanSave));
        OnPropertyChanged(nameof(SemanticIdentityStatusText));
        OnPropertyChanged(nameof(AssetIdentityStatusText));
    }

    /// <summary>
    /// The checks run in a fixed order, and only the first failure is reported. The order below
    /// decides which message the user sees when several fields are wrong.
    /// </summary>
    private SoundResponseTriggerDefinition BuildTrigger()
    {
        // The count is parsed before anything else, so an invalid count is reported ahead of every
        // other problem.
        var responseOccurrenceCount = ParseResponseOccurrenceCount(_responseOccurrenceCountText);
        var paths = new HashSet<SoundResponseTriggerPath>();
        if (UseFastDsp)
        {
            paths.Add(SoundResponseTriggerPath.FastDsp);
        }

        if (UseProductCategory)
        {
            paths.Add(SoundResponseTriggerPath.ProductCategory);
        }

        if (UseRawYamNet)
        {
            paths.Add(SoundResponseTriggerPath.RawYamNet);
        }

        if (UseCombined)
        {
            paths.Add(SoundResponseTriggerPath.Combined);
        }

        if (paths.Count == 0)
        {
            throw new ArgumentException("至少选择一个触发来源。");
        }

        // Category, raw class and combined paths all need the classifier, so they all require a
        // semantic identity.
        var usesSemanticPath = paths.Any(item =>
            item is SoundResponseTriggerPath.ProductCategory
                or SoundResponseTriggerPath.RawYamNet
                or SoundResponseTriggerPath.Combined);
        if (usesSemanticPath && _frozenSemanticIdentity is null)
        {
            throw new ArgumentException(
                "没有已验证的声音分类模型信息，声音类型规则不能保存。");
        }

        // Any present identity must carry this exact catalog identity, even when only the fast
        // path is used.
        if (_frozenSemanticIdentity is { } frozenIdentity
            && !string.Equals(
                frozenIdentity.ChineseCatalogIdentity,
                "yamnet-chinese-display-catalog-v1",
                StringComparison.Ordinal))
        {
            throw new ArgumentException(
                "保存的中文标签目录身份与当前完整 521 类目录不匹配，需要迁移确认，不能静默保存。");
        }

        if (UseProductCategory && _selectedSoundCategories.Count == 0)
        {
            throw new ArgumentException("请至少选择一种要响应的声音种类。");
        }

        // The raw path needs a selected class. The catalog check below also confirms that the
        // index and English label still pair in the catalog.
        if (UseRawYamNet && SelectedRawClass is null)
        {
            throw new ArgumentException("请从完整 521 类目录选择一个原始标签。");
        }

        var semanticIdentity = _frozenSemanticIdentity;
        if (UseRawYamNet
            && SelectedRawClass is { } selectedRawClass)
        {
            if (!YamNetChineseDisplayLabelCatalog.TryGetChineseLabel(
                    selectedRawClass.SourceClassIndex,
                    selectedRawClass.SourceLabel,
                    out _))
            {
                throw new ArgumentException("所选 521 类未能由冻结目录验证，不能保存。");
            }

            // The non-null assertion holds because UseRawYamNet counts as a semantic path, so a
            // null identity already threw above. The copy adds the exact English label and leaves
            // the frozen identity itself unchanged.
            semanticIdentity = _frozenSemanticIdentity! with
            {
                ExactEnglishSourceLabel = selectedRawClass.SourceLabel
            };
        }

        var fastEventKinds = new HashSet<SoundResponseFastEventKind>();
        if (FastSingleImpact)
        {
            fastEventKinds.Add(SoundResponseFastEventKind.SingleImpactOne);
        }

        if (FastRepeatedImpact)
        {
            fastEventKinds.Add(SoundResponseFastEventKind.RepeatedImpact);
        }

        if (FastSustainedThreshold)
        {
            fastEventKinds.Add(SoundResponseFastEventKind.SustainedThreshold);
        }

        if (FastLoudnessStarted)
        {
            fastEventKinds.Add(SoundResponseFastEventKind.LoudnessEventStarted);
        }

        if (FastLoudnessEnded)
        {
            fastEventKinds.Add(SoundResponseFastEventKind.LoudnessEventEnded);
        }

        if (FastUserDefined)
        {
            fastEventKinds.Add(SoundResponseFastEventKind.UserDefined);
        }

        // The checkboxes can hold event kinds even when the fast path is off. The capability check
        // below still applies to them in that case.
        if (UseFastDsp && fastEventKinds.Count == 0)
        {
            throw new ArgumentException("快速 DSP 规则至少选择一种快速事件。");
        }

        if (fastEventKinds.Any(kind => !SoundResponseProductionTriggerCapabilities.SupportsFastEvent(kind)))
        {
            throw new ArgumentException("所选快速事件没有生产候选来源，不能保存永不触发的规则。");
        }

        SoundResponseUserDefinedDbaCondition? userDefinedCondition = null;
        // The user-defined fast condition needs all four values, and each missing one has its own
        // message. The guided shape fills three of them, so normally only the center dBA must be
        // typed.
        if (FastUserDefined)
        {
            var center = ParseOptionalFinite(UserDefinedCenterEstimateDbaText, "用户定义估算中心 dBA", null, null)
                         ?? throw new ArgumentException("用户定义快速条件必须填写估算中心 dBA。");
            var holdDuration = ParseOptionalPositiveSeconds(
                UserDefinedMinimumDurationSecondsText,
                "用户定义达到中心值后的持续时间") ?? throw new ArgumentException("用户定义快速条件必须填写正的持续时间。");
            var hysteresis = ParseOptionalFinite(
                UserDefinedReleaseHysteresisDbaText,
                "用户定义解除滞回 dB",
                0,
                null) ?? throw new ArgumentException("用户定义快速条件必须填写非负解除滞回 dB。");
            var releaseDuration = ParseOptionalPositiveSeconds(
                UserDefinedReleaseDurationSecondsText,
                "用户定义解除持续时间") ?? throw new ArgumentException("用户定义快速条件必须填写正的解除持续时间。");
            userDefinedCondition = new SoundResponseUserDefinedDbaCondition(
                center,
                holdDuration,
                hysteresis,
                releaseDuration);
        }

        // Confidence must lie in 0 to 1 when given. Loudness is only checked for being a finite
        // number, and both may be blank.
        var minimumConfidence = ParseOptionalFinite(
            MinimumConfidenceText,
            "模型提示分数",
            0,
            1);
        var minimumLoudness = ParseOptionalFinite(
            MinimumLoudnessText,
            "估算 dBA",
            null,
            null);
        var occurrenceWindow = ParseOptionalPositiveSeconds(
            OccurrenceWindowSecondsText,
            "次数窗口");
        // Unlike the optional values, the minimum duration must be present. Blank text fails
        // because ParseNonNegativeSeconds does not accept it.
        var minimumDuration = ParseNonNegativeSeconds(MinimumDurationSecondsText, "最短持续时间");
        if (responseOccurrenceCount > 1 && occurrenceWindow is null)
        {
            throw new ArgumentException("次数大于 1 时必须填写正的次数窗口。");
        }

        var sequence = BuildSequence();
        SoundResponseSemanticStability? stability = null;
        // Stability is built only for semantic paths. The window is parsed only when the mode is
        // not Disabled, so a leftover invalid window does not block a Disabled rule.
        if (usesSemanticPath)
        {
            var semanticWindow = SemanticStabilityMode == SoundResponseSemanticStabilityMode.Disabled
                ? null
                : ParseOptionalPositiveSeconds(SemanticWindowSecondsText, "语义稳定窗口");
            stability = new SoundResponseSemanticStability(
                SemanticStabilityMode,
                SemanticRequiredWindows,
                semanticWindow);
        }

        // Only the two two-stage modes read and require the confirmation window. In any other mode
        // its text is ignored.
        var semanticConfirmation = ExecutionMode is SoundResponseExecutionMode.ConfirmAndExecute
            or SoundResponseExecutionMode.PredictAndStabilize
            ? ParseOptionalPositiveSeconds(SemanticConfirmationSecondsText, "语义确认窗口")
            : null;
        if (ExecutionMode is SoundResponseExecutionMode.ConfirmAndExecute
                or SoundResponseExecutionMode.PredictAndStabilize
            && semanticConfirmation is null)
        {
            throw new ArgumentException("两阶段模式需要正的语义确认窗口。");
        }

        var monitoringModes = BuildMonitoringModes();
        if (monitoringModes is not null
            && monitoringModes.Any(mode =>
                !SoundResponseProductionTriggerCapabilities.SupportsMonitoringMode(mode)))
        {
            throw new ArgumentException(
                "当前产品只支持日常、夜间或离家记录模式；请选择全部，或至少选择一个已发布模式。");
        }

        // Selected categories are stored as their enum names, in the same order as the selected
        // list, and only when the category path is on.
        var monitoringCatalogIdentities = UseProductCategory
            ? _selectedSoundCategories
                .Select(item => item.Category.ToString())
                .ToHashSet(StringComparer.Ordinal)
            : null;
        return new SoundResponseTriggerDefinition(
            paths,
            minimumConfidence,
            SelectedRawClass?.SourceClassIndex,
            MinimumLoudnessDba: minimumLoudness,
            MinimumDuration: minimumDuration,
            MinimumOccurrences: responseOccurrenceCount,
            OccurrenceWindow: occurrenceWindow,
            ProductCategories: monitoringCatalogIdentities)
        {
            Combination = Combination,
            ExecutionMode = ExecutionMode,
            SemanticConfirmationWindow = semanticConfirmation,
            Schedule = BuildSchedule(),
            SemanticIdentity = semanticIdentity,
            SemanticStability = stability,
            SemanticPresenceRequirement = SemanticPresenceRequirement,
            FastDspCondition = !UseFastDsp
                ? null
                : new SoundResponseFastDspCondition(fastEventKinds),
            UserDefinedDbaCondition = userDefinedCondition,
            Sequence = sequence,
            InputEndpointIdentity = BlankToNull(InputEndpointIdentity),
            MonitoringModes = monitoringModes,
            HomeActivityPolicy = HomeActivityPolicy
        };
    }

    /// <summary>
    /// All three fields blank means no sequence. Any partly filled sequence is rejected. The
    /// non-null assertion holds because the trimmed window text is not empty, and a zero window
    /// throws inside the parser.
    /// </summary>
    private SoundResponseSequenceCondition? BuildSequence()
    {
        var first = SequenceFirstConditionId.Trim();
        var second = SequenceSecondConditionId.Trim();
        var window = SequenceWindowSecondsText.Trim();
        if (first.Length == 0 && second.Length == 0 && window.Length == 0)
        {
            return null;
        }

        if (first.Length == 0 || second.Length == 0 || window.Length == 0)
        {
            throw new ArgumentException("序列条件必须同时填写先发生条件、后发生条件和正的时间窗口。");
        }

        return new SoundResponseSequenceCondition(
            first,
            second,
            ParseOptionalPositiveSeconds(window, "序列时间窗口")!.Value);
    }
    /// <summary>
    /// Matches the index as an ordinal substring, the Chinese label by current-culture
    /// case-insensitive search, and the English label ordinally ignoring case. For example, the
    /// query 12 matches indexes 12, 112 and 120.
    /// </summary>
    private void RefreshRawClassFilter()
    {
        var query = _rawClassSearchText.Trim();
        var items = string.IsNullOrEmpty(query)
            ? RawClasses
            : RawClasses.Where(option =>
                option.SourceClassIndex.ToString(CultureInfo.InvariantCulture)
                    .Contains(query, StringComparison.Ordinal)
                || option.ChineseLabel.Contains(
                    query,
                    StringComparison.CurrentCultureIgnoreCase)
                || option.SourceLabel.Contains(
                    query,
                    StringComparison.OrdinalIgnoreCase));
        // The matches are copied out before the list is cleared, and they are then added one at a
        // time.
        var matches = items.ToArray();
        _filteredRawClasses.Clear();
        foreach (var item in matches)
        {
            _filteredRawClasses.Add(item);
        }

        // A selected class that the search no longer matches is put back at the top, so a bound
        // selection does not vanish while filtering.
        if (_selectedRawClass is { } selected
            && !_filteredRawClasses.Contains(selected))
        {
            _filteredRawClasses.Insert(0, selected);
        }

        OnPropertyChanged(nameof(FilteredRawClasses));
    }

    /// <summary>
    /// This order fixes both the display order and the order of the selected list. Each call
    /// creates new option instances with a glyph, a name and a description.
    /// </summary>
    private static IReadOnlyList<SoundResponseCategoryOptionViewModel> CreateSoundCategoryOptions() =>
    [
        new(SoundResponseProductCategory.Human, "口", "人声", "说话、呼喊和其他人声活动"),
        new(SoundResponseProductCategory.Animal, "爪", "宠物", "犬吠、猫叫和其他宠物声音"),
        new(SoundResponseProductCategory.Media, "♫", "音乐与电视", "音乐、电视或其他媒体播放声"),
        new(SoundResponseProductCategory.AlarmOrHorn, "!", "警报与鸣笛", "警报器、喇叭和提示音；请谨慎响应"),
        new(SoundResponseProductCategory.Tool, "⚒", "工具与施工", "钻孔、敲打、切割和施工机械声"),
        new(SoundResponseProductCategory.IndoorMechanical, "车", "交通与机械", "车辆、发动机和持续机械运转声"),
        new(SoundResponseProductCategory.Appliance, "电", "家用电器", "吸尘器、洗衣机和其他电器声"),
        new(SoundResponseProductCategory.Impact, "◆", "撞击与接触", "物体撞击、碰撞和表面接触声"),
        new(SoundResponseProductCategory.FootstepsOrMovement, "步", "脚步与移动", "脚步、跑动和家具移动声"),
        new(SoundResponseProductCategory.LowFrequencyContinuous, "≋", "低频持续声", "低沉、持续的嗡鸣或振动声"),
        new(SoundResponseProductCategory.Unknown, "?", "其他高噪声", "其他较大的声音")
    ];

    /// <summary>
    /// Ignores anything that is not an unselected option, so repeated clicks cannot add duplicates.
    /// </summary>
    private void AddSoundCategory(object? parameter)
    {
        if (parameter is not SoundResponseCategoryOptionViewModel option || option.IsSelected)
        {
            return;
        }

        option.IsSelected = true;
        // Keeps the selected list in catalog order. For example, with Human, Animal and Media at
        // indexes 0, 1 and 2 and Human and Media selected, the loop passes Human, stops at Media,
        // and inserts Animal at position 1.
        var availableIndex = _availableSoundCategories.IndexOf(option);
        var insertIndex = 0;
        while (insertIndex < _selectedSoundCategories.Count
               && _availableSoundCategories.IndexOf(_selectedSoundCategories[insertIndex])
                   < availableIndex)
        {
            insertIndex++;
        }

        _selectedSoundCategories.Insert(insertIndex, option);
        // The single-category view follows the first selected entry. That entry changes only when
        // the new option sorts before every current one.
        _productCategory = _selectedSoundCategories[0].Category;
        _useProductCategory = true;
        MarkChanged();
        OnPropertyChanged(nameof(ProductCategory));
        OnPropertyChanged(nameof(UseProductCategory));
        EnsureResponseRuleShape();
        NotifySoundCategorySelectionChanged();
        Revalidate();
    }

    /// <summary>
    /// When the last category goes and the raw path is off, the semantic-only settings are reset so
    /// the remaining fast-only rule can validate. If the raw path is still on, those settings are
    /// kept for it.
    /// </summary>
    private void RemoveSoundCategory(object? parameter)
    {
        if (parameter is not SoundResponseCategoryOptionViewModel option || !option.IsSelected)
        {
            return;
        }

        option.IsSelected = false;
        _selectedSoundCategories.Remove(option);
        _productCategory = _selectedSoundCategories.FirstOrDefault()?.Category;
        if (_selectedSoundCategories.Count == 0)
        {
            if (_useProductCategory)
            {
                _useProductCategory = false;
                OnPropertyChanged(nameof(UseProductCategory));
            }

            if (!_useRawYamNet)
            {
                if (_useCombined)
                {
                    _useCombined = false;
                    OnPropertyChanged(nameof(UseCombined));
                }

                if (_executionMode != SoundResponseExecutionMode.Immediate)
                {
                    _executionMode = SoundResponseExecutionMode.Immediate;
                    OnPropertyChanged(nameof(ExecutionMode));
                }

                if (_semanticConfirmationSecondsText.Length != 0)
                {
                    _semanticConfirmationSecondsText = string.Empty;
                    OnPropertyChanged(nameof(SemanticConfirmationSecondsText));
                }

                if (_minimumConfidenceText.Length != 0)
                {
                    _minimumConfidenceText = string.Empty;
                    OnPropertyChanged(nameof(MinimumConfidenceText));
                }

                if (_semanticPresenceRequirement
                    != SoundResponseSemanticPresenceRequirement.NotRequired)
                {
                    _semanticPresenceRequirement =
                        SoundResponseSemanticPresenceRequirement.NotRequired;
                    OnPropertyChanged(nameof(SemanticPresenceRequirement));
                }
            }
        }

        MarkChanged();
        OnPropertyChanged(nameof(ProductCategory));
        // Still applied after the removal, so the fast user-defined condition and guided
        // thresholds remain even with no category left.
        EnsureResponseRuleShape();
        NotifySoundCategorySelectionChanged();
        Revalidate();
    }

    private void NotifySoundCategorySelectionChanged()
    {
        OnPropertyChanged(nameof(AvailableSoundCategories));
        OnPropertyChanged(nameof(SelectedSoundCategories));
        OnPropertyChanged(nameof(HasSelectedSoundCategories));
        OnPropertyChanged(nameof(SelectedSoundCategorySummary));
    }

    /// <summary>
    /// Forces the guided rule form: fast DSP with only the user-defined event and fixed thresholds.
    /// With categories selected, it also turns on the category and combined paths, FastAndSemantic
    /// and PredictAndStabilize. It raises each property only when its value differs, and it neither
    /// marks changes nor revalidates, so callers must do both.
    /// </summary>
    private void EnsureResponseRuleShape()
    {
        if (!_useFastDsp)
        {
            _useFastDsp = true;
            OnPropertyChanged(nameof(UseFastDsp));
        }

        SetGuidedFastEventShape();
        SynchronizeGuidedThresholdCondition();

        if (_selectedSoundCategories.Count == 0)
        {
            return;
        }

        if (!_useProductCategory)
        {
            _useProductCategory = true;
            OnPropertyChanged(nameof(UseProductCategory));
        }

        if (!_useCombined)
        {
            _useCombined = true;
            OnPropertyChanged(nameof(UseCombined));
        }

        if (_combination != SoundResponseTriggerCombination.FastAndSemantic)
        {
            _combination = SoundResponseTriggerCombination.FastAndSemantic;
            OnPropertyChanged(nameof(Combination));
        }

        if (_executionMode != SoundResponseExecutionMode.PredictAndStabilize)
        {
            _executionMode = SoundResponseExecutionMode.PredictAndStabilize;
            OnPropertyChanged(nameof(ExecutionMode));
        }

        // The confirmation window of 3 seconds and the confidence of 0.35 fill only blank fields,
        // so values the user entered survive repeated calls.
        if (string.IsNullOrWhiteSpace(_semanticConfirmationSecondsText))
        {
            _semanticConfirmationSecondsText = "3";
            OnPropertyChanged(nameof(SemanticConfirmationSecondsText));
        }

        if (string.IsNullOrWhiteSpace(_minimumConfidenceText))
        {
            _minimumConfidenceText = "0.35";
            OnPropertyChanged(nameof(MinimumConfidenceText));
        }
    }

    /// <summary>
    /// Clears the five other fast events and sets the user-defined one, leaving exactly that event
    /// selected.
    /// </summary>
    private void SetGuidedFastEventShape()
    {
        if (_fastSingleImpact)
        {
            _fastSingleImpact = false;
            OnPropertyChanged(nameof(FastSingleImpact));
        }

        if (_fastRepeatedImpact)
        {
            _fastRepeatedImpact = false;
            OnPropertyChanged(nameof(FastRepeatedImpact));
        }

        if (_fastSustainedThreshold)
        {
            _fastSustainedThreshold = false;
            OnPropertyChanged(nameof(FastSustainedThreshold));
        }

        if (_fastLoudnessStarted)
        {
            _fastLoudnessStarted = false;
            OnPropertyChanged(nameof(FastLoudnessStarted));
        }

        if (_fastLoudnessEnded)
        {
            _fastLoudnessEnded = false;
            OnPropertyChanged(nameof(FastLoudnessEnded));
        }

        if (!_fastUserDefined)
        {
            _fastUserDefined = true;
            OnPropertyChanged(nameof(FastUserDefined));
        }
    }

    /// <summary>
    /// Clears the minimum loudness text, because the guided form keeps the threshold in the center
    /// estimate field. It then overwrites the duration and hysteresis texts with fixed values, so
    /// typed values for those fields do not survive a guided edit.
    /// </summary>
    private void SynchronizeGuidedThresholdCondition()
    {
        if (_minimumLoudnessText.Length != 0)
        {
            _minimumLoudnessText = string.Empty;
            OnPropertyChanged(nameof(MinimumLoudnessText));
        }

        var enterDuration = FormatSeconds(
            SoundResponseGuidedThresholdPolicy.EnterDuration);
        if (!string.Equals(
                _userDefinedMinimumDurationSecondsText,
                enterDuration,
                StringComparison.Ordinal))
        {
            _userDefinedMinimumDurationSecondsText = enterDuration;
            OnPropertyChanged(nameof(UserDefinedMinimumDurationSecondsText));
        }

        // Formatting 3.0 with this pattern gives 3, the same form that FormatOptionalNumber
        // produces, so the ordinal comparison is stable.
        var releaseHysteresis = 3.0.ToString("0.###", CultureInfo.InvariantCulture);
        if (!string.Equals(
                _userDefinedReleaseHysteresisDbaText,
                releaseHysteresis,
                StringComparison.Ordinal))
        {
            _userDefinedReleaseHysteresisDbaText = releaseHysteresis;
            OnPropertyChanged(nameof(UserDefinedReleaseHysteresisDbaText));
        }

        var releaseDuration = FormatSeconds(
            SoundResponseGuidedThresholdPolicy.ReleaseDuration);
        if (!string.Equals(
                _userDefinedReleaseDurationSecondsText,
                releaseDuration,
                StringComparison.Ordinal))
        {
            _userDefinedReleaseDurationSecondsText = releaseDuration;
            OnPropertyChanged(nameof(UserDefinedReleaseDurationSecondsText));
        }
    }

    /// <summary>
    /// The name, asset and endpoint checks run first. Each optional value is parsed only for the
    /// mode that uses it.
    /// </summary>
    private SoundResponseActionDefinition BuildAction()
    {
        if (string.IsNullOrWhiteSpace(Name))
        {
            throw new ArgumentException("规则名称不能为空。");
        }

        // Rejects a blank identity or one containing the select-first prompt text, so that prompt
        // cannot be saved as an asset.
        if (string.IsNullOrWhiteSpace(AssetIdentity)
            || AssetIdentity.Contains("请先选择", StringComparison.Ordinal))
        {
            throw new ArgumentException("必须选择一个已经验证的响应声音；请先在响应声音列表中导入或选择。 ");
        }

        if (string.IsNullOrWhiteSpace(RequestedOutputEndpoint))
        {
            throw new ArgumentException("必须填写请求输出端点身份；全局默认也需要保留其冻结标识。");
        }

        // Only the active playback mode's text is parsed, so an invalid duration or loop count
        // left over from another mode is ignored.
        var fixedDuration = PlaybackMode == SoundResponsePlaybackMode.FixedDuration
            ? ParseOptionalPositiveSeconds(FixedDurationSecondsText, "固定时长")
            : null;
        var fixedLoopCount = PlaybackMode == SoundResponsePlaybackMode.FixedLoopCount
            ? ParseOptionalPositiveInteger(FixedLoopCountText, "固定循环次数")
            : null;
        if (PlaybackMode == SoundResponsePlaybackMode.FixedDuration && fixedDuration is null)
        {
            throw new ArgumentException("固定时长模式必须填写正的时长。");
        }

        if (PlaybackMode == SoundResponsePlaybackMode.FixedLoopCount && fixedLoopCount is null)
        {
            throw new ArgumentException("固定循环模式必须填写至少 1 次。");
        }

        var dailyLimit = ParseOptionalPositiveInteger(
            DailyActivationLimitText,
            "每日响应次数上限");
        // A time zone id is needed only when a limit is set. It is trimmed here but not resolved
        // against the system.
        var dailyLimitTimeZone = dailyLimit is null
            ? null
            : string.IsNullOrWhiteSpace(DailyLimitWindowsTimeZoneId)
                ? throw new ArgumentException("设置每日响应次数上限时必须填写 Windows 时区 ID。")
                : DailyLimitWindowsTimeZoneId.Trim();
        // Cooldown, queue validity and both fades must be non-negative numbers. Blank text fails
        // for each of them, unlike the optional fields.
        return new SoundResponseActionDefinition(
            AssetIdentity.Trim(),
            RequestedOutputEndpoint.Trim(),
            RequestedApplicationVolume,
            PlaybackMode,
            fixedDuration,
            fixedLoopCount,
            ParseNonNegativeSeconds(CooldownSecondsText, "冷却"),
            ParseNonNegativeSeconds(QueueValiditySecondsText, "排队有效期"),
            MonitoringPolicy,
            ConcurrencyPolicy)
        {
            PlaybackLibraryAssetIdentities = _playbackLibraryAssetIdentities,
            FadeIn = ParseNonNegativeSeconds(FadeInSecondsText, "淡入"),
            FadeOut = ParseNonNegativeSeconds(FadeOutSecondsText, "淡出"),
            RetriggerPolicy = RetriggerPolicy,
            OutputEndpointSelectionMode = OutputSelectionMode,
            AllowedEndpointFallback = FallbackPolicy,
            DailyActivationLimit = dailyLimit,
            DailyLimitWindowsTimeZoneId = dailyLimitTimeZone,
            LastConfirmedOutputEndpoint =
                _lastConfirmedOutputEndpoints?.Count == 1
                    ? _lastConfirmedOutputEndpoints.Endpoints[0]
                    : null,
            LastConfirmedOutputEndpoints =
                _lastConfirmedOutputEndpoints?.Count > 1
                    ? _lastConfirmedOutputEndpoints
                    : null,
            ExportDisplayPolicy = _preservedExportDisplayPolicy,
            InputDropoutPlaybackPolicy = InputDropoutPlaybackPolicy,
            PauseMonitoringResumePolicy = PauseMonitoringResumePolicy
        };
    }

    /// <summary>
    /// A disabled schedule gives null. Days are collected from the seven flags, and an empty set is
    /// passed through for the schedule type to judge.
    /// </summary>
    private SoundResponseTimeSchedule? BuildSchedule()
    {
        if (!ScheduleEnabled)
        {
            return null;
        }

        var days = new HashSet<DayOfWeek>();
        if (Monday) days.Add(DayOfWeek.Monday);
        if (Tuesday) days.Add(DayOfWeek.Tuesday);
        if (Wednesday) days.Add(DayOfWeek.Wednesday);
        if (Thursday) days.Add(DayOfWeek.Thursday);
        if (Friday) days.Add(DayOfWeek.Friday);
        if (Saturday) days.Add(DayOfWeek.Saturday);
        if (Sunday) days.Add(DayOfWeek.Sunday);
        return new SoundResponseTimeSchedule(
            days,
            ParseTime(ScheduleStartText, "开始时间"),
            ParseTime(ScheduleEndText, "结束时间"),
            WindowsTimeZoneId.Trim());
    }

    /// <summary>
    /// Entries are trimmed and empty ones dropped. For example, " daily, ,night" gives {daily,
    /// night}, while blank text gives null, which means all modes.
    /// </summary>
    private static HashSet<string>? ParseCsv(string value)
    {
        var parts = value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return parts.Length == 0 ? null : new HashSet<string>(parts, StringComparer.Ordinal);
    }

    /// <summary>
    /// Emits fixed lowercase mode names from the flags. Null means unrestricted, and an empty
    /// selection is rejected.
    /// </summary>
    private HashSet<string>? BuildMonitoringModes()
    {
        if (AllMonitoringModes)
        {
            return null;
        }

        var modes = new HashSet<string>(StringComparer.Ordinal);
        if (MonitoringDaily)
        {
            modes.Add("daily");
        }

        if (MonitoringNight)
        {
            modes.Add("night");
        }

        if (MonitoringAway)
        {
            modes.Add("away");
        }

        if (modes.Count == 0)
        {
            throw new ArgumentException("请选择至少一个日常、夜间或离家记录模式，或选择全部模式。");
        }

        return modes;
    }

    private static string? BlankToNull(string value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Shows at most three decimals. For example, 0.35 shows as 0.35 and 1.23456 as 1.235.
    /// </summary>
    private static string FormatOptionalNumber(double? value) =>
        value?.ToString("0.###", CultureInfo.InvariantCulture) ?? string.Empty;

    /// <summary>
    /// For example, 1500 ms formats as 1.5 and 3 s as 3. These are the same forms the parsers read
    /// back.
    /// </summary>
    private static string FormatSeconds(TimeSpan value) =>
        value.TotalSeconds.ToString("0.###", CultureInfo.InvariantCulture);

    private static string FormatOptionalSeconds(TimeSpan? value) =>
        value is null ? string.Empty : FormatSeconds(value.Value);

    /// <summary>
    /// Blank text gives null. Otherwise the value must parse with the invariant culture, be finite
    /// and lie within the given bounds. For the range 0 to 1 the message names both bounds.
    /// </summary>
    private static double? ParseOptionalFinite(
        string? text,
        string name,
        double? min,
        double? max)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value)
            || !double.IsFinite(value)
            || min is not null && value < min
            || max is not null && value > max)
        {
            throw new ArgumentException(
                $"{name}必须是{(min is null && max is null ? "有限数字" : min + " 到 " + max + "之间的数字")}。");
        }

        return value;
    }

    /// <summary>
    /// Blank text, NaN, infinity and negative values all throw. Exponent forms such as 1e1 parse as
    /// 10 seconds.
    /// </summary>
    private static TimeSpan ParseNonNegativeSeconds(string text, string name)
    {
        if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value)
            || !double.IsFinite(value)
            || value < 0)
        {
            throw new ArgumentException($"{name}必须是非负秒数。");
        }

        return TimeSpan.FromSeconds(value);
    }

    /// <summary>
    /// Blank text gives null. An explicit 0 is rejected, so a zero window cannot be entered.
    /// </summary>
    private static TimeSpan? ParseOptionalPositiveSeconds(string text, string name)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        var value = ParseNonNegativeSeconds(text, name);
        if (value <= TimeSpan.Zero)
        {
            throw new ArgumentException($"{name}必须大于 0 秒。");
        }

        return value;
    }

    /// <summary>
    /// Blank text gives null. Anything below 1 or not an integer throws.
    /// </summary>
    private static int? ParseOptionalPositiveInteger(string text, string name)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        if (!int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) || value < 1)
        {
            throw new ArgumentException($"{name}必须是至少 1 的整数。");
        }

        return value;
    }

    private static int ParseResponseOccurrenceCount(string? text)
    {
        if (!TryParseResponseOccurrenceCount(text, out var value))
        {
            throw new ArgumentException("超分贝次数必须是 1 到 999 的整数。");
        }

        return value;
    }

    /// <summary>
    /// Surrounding whitespace is trimmed first. For example, " 5 " gives 5, while 0, 1000 and 2.5
    /// all fail.
    /// </summary>
    private static bool TryParseResponseOccurrenceCount(string? text, out int result)
    {
        return int.TryParse(text?.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out result)
               && result is >= 1 and <= 999;
    }

    /// <summary>
    /// Needs exactly two-digit 24-hour hours and minutes. For example, 07:30 parses and 7:30 fails.
    /// </summary>
    private static TimeOnly ParseTime(string text, string name)
    {
        if (!TimeOnly.TryParseExact(
                text?.Trim(),
                "HH:mm",
                CultureInfo.InvariantCulture,
                DateTimeStyles.None,
                out var value))
        {
            throw new ArgumentException($"{name}必须是 24 小时 HH:mm 格式。");
        }

        return value;
    }

    /// <summary>
    /// The fixed policy options with their display text, shared by all instances.
    /// </summary>
    public static IReadOnlyList<SoundResponseHomeActivityPolicyOption> HomeActivityPolicies { get; } =
    [
        new(SoundResponseHomeActivityPolicy.Any, "不参与本户活动判断"),
        new(SoundResponseHomeActivityPolicy.OnlyOnHomeActivity, "仅本户活动时响应"),
        new(SoundResponseHomeActivityPolicy.OnlyOnNonHomeActivity, "仅非本户活动时响应")
    ];
}
