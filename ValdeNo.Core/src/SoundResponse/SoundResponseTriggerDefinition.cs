/*
 * Holds one sound-response rule as an immutable record: which trigger paths it accepts, plus
 * optional thresholds, fast-DSP, semantic, schedule and sequence conditions. Every set-valued
 * input is copied into an immutable set, so a rule cannot change after it is built, including
 * copies made with with-expressions. The constructor and init accessors only store values;
 * Validate checks the whole rule, and callers must invoke it after building or copying a
 * definition. Validate uses EffectiveProductCategories, DeclaredConditionIds and
 * CountDeclaredCombinedConditions to work out which lanes (fast, semantic or both) the rule spans
 * and which condition IDs a Sequence may reference.
 */
using System.Collections.Immutable;

namespace ValdeNo.Core.SoundResponse;

/// <summary>
/// One immutable, mode-agnostic router for a user rule. The execution mode is metadata; this type never selects a model
/// or trains from user-selected classes. A rule is a single typed condition, one homogeneous context, a same-lane
/// combination, or an explicit two-stage AND. Unsupported rule kinds are excluded by their accepted paths rather than
/// represented by empty no-op fields.
/// </summary>
public sealed record SoundResponseTriggerDefinition
{
    /// <summary>
    /// Backing sets are immutable, so a copy made by a with-expression shares the same frozen
    /// contents safely; _monitoringModes stays nullable because null means any mode, while
    /// _productCategories is never null.
    /// </summary>
    private ImmutableHashSet<SoundResponseTriggerPath> _acceptedPaths;
    private ImmutableHashSet<string>? _monitoringModes;
    private ImmutableHashSet<string> _productCategories = ImmutableHashSet<string>.Empty;

    public SoundResponseTriggerDefinition(
        IReadOnlySet<SoundResponseTriggerPath> AcceptedPaths,
        double? MinimumConfidence = null,
        int? RawSourceClassIndex = null,
        string? ProductCategory = null,
        double? MinimumLoudnessDba = null,
        int MinimumOccurrences = 1,
        TimeSpan? OccurrenceWindow = null,
        TimeSpan MinimumDuration = default,
        IReadOnlySet<string>? ProductCategories = null)
    {
        ArgumentNullException.ThrowIfNull(AcceptedPaths);
        // Snapshots the caller's set, so later changes to the passed-in collection do not reach
        // this rule.
        _acceptedPaths = AcceptedPaths.ToImmutableHashSet();
        this.MinimumConfidence = MinimumConfidence;
        this.RawSourceClassIndex = RawSourceClassIndex;
        this.ProductCategory = ProductCategory;
        this.MinimumLoudnessDba = MinimumLoudnessDba;
        this.MinimumOccurrences = MinimumOccurrences;
        this.OccurrenceWindow = OccurrenceWindow;
        this.MinimumDuration = MinimumDuration;
        // Ordinal comparison makes category matching case-sensitive, so "a" and "A" stay distinct
        // entries; a null argument becomes the empty set.
        _productCategories = ProductCategories?.ToImmutableHashSet(StringComparer.Ordinal) ?? ImmutableHashSet<string>.Empty;
    }

    /// <summary>Accepted trigger paths. An empty optional condition is not an accepted condition.</summary>
    public IReadOnlySet<SoundResponseTriggerPath> AcceptedPaths
    {
        get => _acceptedPaths;
        init
        {
            ArgumentNullException.ThrowIfNull(value);
            _acceptedPaths = value.ToImmutableHashSet();
        }
    }

    /// <summary>Minimum per-dispatch confidence in [0, 1], or absent when confidence is ignored.</summary>
    public double? MinimumConfidence { get; init; }

    /// <summary>Frozen raw source-class index in [0, 520], or absent when raw YAMNet classes are ignored.</summary>
    public int? RawSourceClassIndex { get; init; }

    /// <summary>Output-only product category; never training data.</summary>
    public string? ProductCategory { get; init; }

    /// <summary>Frozen set of accepted product categories for a product path.</summary>
    public IReadOnlySet<string>? ProductCategories
    {
        get => _productCategories;
        // Null is normalised to the empty set, so the getter never returns null even though the
        // type is nullable; Validate relies on this when it calls ProductCategories.Any.
        init => _productCategories = value?.ToImmutableHashSet(StringComparer.Ordinal)
            ?? ImmutableHashSet<string>.Empty;
    }

    /// <summary>All supplied product categories, including the singular compatibility value.</summary>
    public ImmutableHashSet<string> EffectiveProductCategories
        => ProductCategory is null
            ? _productCategories
            : _productCategories.Add(ProductCategory);

    /// <summary>Frozen calibrated A-weighted event-window leq loudness in dBA, or absent.</summary>
    public double? MinimumLoudnessDba { get; init; }

    /// <summary>At least one, the number of valid occurrences required.</summary>
    public int MinimumOccurrences { get; init; }

    /// <summary>Required when MinimumOccurrences > 1; once per occurrence, never a resolved trigger.</summary>
    public TimeSpan? OccurrenceWindow { get; init; }

    /// <summary>Nonnegative duration added to the common default sound-event duration.</summary>
    public TimeSpan MinimumDuration { get; init; }

    /// <summary>
    /// Defaults to All, which is the only combination Validate allows once a rule spans both fast
    /// and semantic lanes.
    /// </summary>
    public SoundResponseTriggerCombination Combination { get; init; } = SoundResponseTriggerCombination.All;
    public SoundResponseExecutionMode ExecutionMode { get; init; }
    public TimeSpan? SemanticConfirmationWindow { get; init; }
    public SoundResponseTimeSchedule? Schedule { get; init; }
    public SoundResponseSemanticIdentity? SemanticIdentity { get; init; }
    public SoundResponseSemanticStability? SemanticStability { get; init; }
    public SoundResponseSemanticPresenceRequirement SemanticPresenceRequirement { get; init; }
    public SoundResponseFastDspCondition? FastDspCondition { get; init; }
    public SoundResponseUserDefinedDbaCondition? UserDefinedDbaCondition { get; init; }
    public SoundResponseSequenceCondition? Sequence { get; init; }
    /// <summary>
    /// Rules leave home-activity participation off unless a caller sets it.
    /// </summary>
    public SoundResponseHomeActivityPolicy HomeActivityPolicy { get; init; } =
        SoundResponseHomeActivityPolicy.DoNotParticipate;

    /// <summary>Optional stable input endpoint ID/name accepted by execution.</summary>
    public string? InputEndpointIdentity { get; init; }

    /// <summary>Optional allowed monitoring modes; absent means any legal mode.</summary>
    public IReadOnlySet<string>? MonitoringModes
    {
        get => _monitoringModes;
        init => _monitoringModes = value?.ToImmutableHashSet(StringComparer.Ordinal);
    }

    /// <summary>
    /// Throws on the first failing check and otherwise returns nothing. The checks run in order:
    /// enum and range limits, nested Validate calls, fast and user-defined pairing, per-path
    /// requirements, combined and sequence rules, execution mode, and finally that the string
    /// constraints are not blank.
    /// </summary>
    public void Validate()
    {
        if (AcceptedPaths is null || AcceptedPaths.Count == 0 || AcceptedPaths.Any(path => !Enum.IsDefined(path)))
        {
            throw new ArgumentException(
                "At least one trigger path is required.",
                nameof(AcceptedPaths));
        }
        if (!Enum.IsDefined(Combination) ||
            !Enum.IsDefined(ExecutionMode) ||
            !Enum.IsDefined(SemanticPresenceRequirement) ||
            !Enum.IsDefined(HomeActivityPolicy) ||
            MinimumConfidence is < 0.0 or > 1.0 ||
            MinimumLoudnessDba is { } loudness && !double.IsFinite(loudness))
        {
            throw new ArgumentOutOfRangeException(nameof(MinimumConfidence));
        }
        // A null OccurrenceWindow makes the lifted comparison false, so it only fails when more
        // than one occurrence is required. MinimumOccurrences 3 with a null or zero window throws,
        // while 1 with no window passes.
        if (RawSourceClassIndex is < 0 or > 520 ||
            MinimumOccurrences < 1 ||
            MinimumDuration < TimeSpan.Zero ||
            OccurrenceWindow < TimeSpan.Zero ||
            (MinimumOccurrences > 1 &&
             (OccurrenceWindow is not { } occurrenceWindow || occurrenceWindow <= TimeSpan.Zero)))
        {
            throw new ArgumentOutOfRangeException(nameof(MinimumOccurrences));
        }
        Schedule?.Validate();
        SemanticStability?.Validate();
        FastDspCondition?.Validate();
        UserDefinedDbaCondition?.Validate();
        Sequence?.Validate();
        // Combined counts as a semantic path, so hasSemantic is true for a rule that accepts only
        // Combined.
        var hasFast = AcceptedPaths.Contains(SoundResponseTriggerPath.FastDsp);
        var hasSemantic = AcceptedPaths.Any(path => path is SoundResponseTriggerPath.RawYamNet
            or SoundResponseTriggerPath.ProductCategory or SoundResponseTriggerPath.Combined);
        var hasCombined = AcceptedPaths.Contains(SoundResponseTriggerPath.Combined);
        var hasSameLaneSignalProperty = MinimumLoudnessDba.HasValue || FastDspCondition is not null;
        // True only when a Combined rule mixes a fast-lane signal (loudness or a fast DSP
        // condition) with a semantic one (a raw class or a product category). For example,
        // loudness 60 plus raw index 5.
        var spansFastAndSemanticLanes = hasCombined &&
            hasSameLaneSignalProperty &&
            (RawSourceClassIndex.HasValue || EffectiveProductCategories.Count > 0);
        // The UserDefined fast kind must be the only frozen kind, must come with a FastDsp path,
        // and needs the typed dBA condition. The next check enforces the reverse, so the two
        // always appear together.
        if ((FastDspCondition?.FrozenEventKinds.Contains(SoundResponseFastEventKind.UserDefined) ?? false) &&
            (!hasFast || UserDefinedDbaCondition is null || FastDspCondition.FrozenEventKinds.Count != 1))
        {
            throw new ArgumentException(
                "A user-defined fast rule must use only its independent typed dBA centre/duration/release condition.");
        }
        if (UserDefinedDbaCondition is not null && (!hasFast ||
            FastDspCondition?.FrozenEventKinds.Contains(SoundResponseFastEventKind.UserDefined) != true))
        {
            throw new ArgumentException(
                "A typed user-defined dBA condition requires the UserDefined fast event kind.");
        }
        if (AcceptedPaths.Contains(SoundResponseTriggerPath.RawYamNet))
        {
            if (RawSourceClassIndex is null || SemanticIdentity is null)
            {
                throw new ArgumentException(
                    "Raw YAMNet rules require a frozen source index and semantic identity.");
            }
            SemanticIdentity.Validate();
        }
        if (AcceptedPaths.Contains(SoundResponseTriggerPath.ProductCategory))
        {
            // Each entry, including the singular ProductCategory, must name a defined
            // product-category enum member exactly.
            if (EffectiveProductCategories.Count == 0 ||
                EffectiveProductCategories.Any(category => !IsConcreteProductCategory(category)))
            {
                throw new ArgumentException(
                    "Product-category rules require one or more frozen concrete product categories, never arbitrary labels or Unknown.");
            }
        }
        if (hasSemantic && SemanticIdentity is null)
        {
            throw new ArgumentException(
                "Semantic category and combined rules require frozen vocabulary and aggregation identities.");
        }
        SemanticIdentity?.Validate();
        // A disappearance can only be observed on a semantic lane, so it needs RawYamNet,
        // ProductCategory or Combined.
        if (SemanticPresenceRequirement == SoundResponseSemanticPresenceRequirement.Disappeared && !hasSemantic)
        {
            throw new ArgumentException("A disappearance trigger requires a semantic candidate path.");
        }
        // Several product categories count as one condition. Raw index 3 plus loudness gives 2 and
        // passes, while a raw index alone gives 1 and throws.
        if (hasCombined && CountDeclaredCombinedConditions() < 2)
        {
            throw new ArgumentException(
                "A combined trigger requires at least two explicit condition identities; it cannot be an unconditional semantic path.");
        }
        // Cross-lane combined rules must run two-stage with Combination All, so both lanes have to
        // agree.
        if (spansFastAndSemanticLanes &&
            (ExecutionMode is SoundResponseExecutionMode.FastOnly or SoundResponseExecutionMode.SemanticOnly ||
             Combination != SoundResponseTriggerCombination.All))
        {
            throw new ArgumentException(
                "A combined trigger spanning fast and semantic lanes requires an explicit two-stage AND mode; cross-lane OR must be expressed as separate accepted paths.");
        }
        // Sequence IDs are matched against the ordinal set from DeclaredConditionIds, for example
        // "raw:12" when RawSourceClassIndex is 12.
        if (Sequence is not null && !DeclaredConditionIds().Contains(Sequence.FirstConditionId) ||
            Sequence is not null && !DeclaredConditionIds().Contains(Sequence.SecondConditionId))
        {
            throw new ArgumentException(
                "A sequence must reference condition IDs declared by this actual rule.");
        }
        // Any mode other than FastOnly or SemanticOnly is treated as two-stage, which needs a
        // positive confirmation window and at least one fast and one semantic path.
        if (ExecutionMode is not (SoundResponseExecutionMode.FastOnly or SoundResponseExecutionMode.SemanticOnly))
        {
            if (SemanticConfirmationWindow is not { } confirmationWindow || confirmationWindow <= TimeSpan.Zero)
            {
                throw new ArgumentException(
                    "Two-stage execution requires a positive semantic confirmation window.");
            }
            if (!hasFast || !hasSemantic)
            {
                throw new ArgumentException(
                    "Two-stage execution requires both a fast and a semantic trigger path.");
            }
        }
        else
        {
            if (ExecutionMode == SoundResponseExecutionMode.FastOnly && !hasFast)
            {
                throw new ArgumentException("Fast-only execution requires a fast DSP trigger path.");
            }
            if (ExecutionMode == SoundResponseExecutionMode.SemanticOnly && !hasSemantic)
            {
                throw new ArgumentException("Semantic-only execution requires a semantic trigger path.");
            }
            // Single-lane modes must leave the confirmation window null; even a zero value is
            // rejected.
            if (SemanticConfirmationWindow.HasValue)
            {
                throw new ArgumentException(
                    "Only two-stage execution may set a semantic confirmation window.");
            }
        }
        // Null endpoint, category or monitoring values mean no constraint. A supplied value must
        // contain non-whitespace text, and a supplied MonitoringModes set cannot be empty.
        if (InputEndpointIdentity is not null && string.IsNullOrWhiteSpace(InputEndpointIdentity) ||
            ProductCategory is not null && string.IsNullOrWhiteSpace(ProductCategory) ||
            ProductCategories.Any(string.IsNullOrWhiteSpace) ||
            MonitoringModes is not null &&
            (MonitoringModes.Count == 0 || MonitoringModes.Any(string.IsNullOrWhiteSpace)))
        {
            throw new ArgumentException(
                "Input endpoint and monitoring-mode constraints must be meaningful.");
        }
    }

    /// <summary>
    /// Builds the vocabulary of condition IDs a Sequence may reference and returns it as an
    /// immutable ordinal set. Accepting the FastDsp path declares "fast" and "fast:{kind}" for
    /// every fast event kind, whether or not a FastDspCondition exists.
    /// </summary>
    public IReadOnlySet<string> DeclaredConditionIds()
    {
        var ids = new HashSet<string>(StringComparer.Ordinal);
        if (AcceptedPaths.Contains(SoundResponseTriggerPath.FastDsp))
        {
            ids.Add("fast");
            foreach (var kind in Enum.GetValues<SoundResponseFastEventKind>())
            {
                ids.Add($"fast:{kind}");
            }
        }
        // A FastDspCondition adds IDs for its frozen kinds and, when set, a "fast-detector:{kind}"
        // ID. The set removes any duplicates of the IDs added above.
        if (FastDspCondition is { } fast)
        {
            ids.Add("fast");
            foreach (var kind in fast.FrozenEventKinds)
            {
                ids.Add($"fast:{kind}");
            }
            if (fast.DetectorKind is { } detectorKind)
            {
                ids.Add($"fast-detector:{detectorKind}");
            }
        }
        if (RawSourceClassIndex is { } raw)
        {
            ids.Add($"raw:{raw}");
        }
        // One "category:{name}" ID is added for each effective category, covering both the
        // singular and the plural inputs.
        foreach (var category in EffectiveProductCategories.OrderBy(category => category, StringComparer.Ordinal))
        {
            ids.Add($"category:{category}");
        }
        if (MinimumLoudnessDba.HasValue)
        {
            ids.Add("loudness");
        }
        return ids.ToImmutableHashSet(StringComparer.Ordinal);
    }

    /// <summary>
    /// Counts distinct condition families, capping the total at four, and Validate requires at
    /// least two for Combined rules.
    /// </summary>
    private int CountDeclaredCombinedConditions()
    {
        var count = 0;
        if (RawSourceClassIndex.HasValue) count++;
        if (EffectiveProductCategories.Count > 0) count++;
        if (MinimumLoudnessDba.HasValue) count++;
        if (FastDspCondition is not null) count++;
        return count;
    }

    /// <summary>
    /// Enum.TryParse also accepts numeric text, so Enum.IsDefined rejects numbers with no named
    /// member. With ignoreCase false, spelling and case must match a member name exactly.
    /// </summary>
    private static bool IsConcreteProductCategory(string category)
        => Enum.TryParse<SoundResponseProductCategory>(category, ignoreCase: false, out var parsed)
           && Enum.IsDefined(parsed);
}
