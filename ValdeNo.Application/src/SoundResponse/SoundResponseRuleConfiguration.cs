/*
 * Defines a semantic sound response candidate, a rule draft and a configuration result. The
 * candidate copies model scores and identity strings into immutable properties in its constructor
 * but checks them only when Validate is called. The draft is filled field by field from a rule
 * revision. The result record's factory methods check that the revisions they are given agree with
 * the outcome before they pick a status text, and they throw ArgumentException if not.
 */
using System.Collections.Immutable;
using ValdeNo.Core.SoundResponse;

namespace ValdeNo.Application.SoundResponse;

/// <summary>Sound response candidate carrying the semantic model result and its identities.</summary>
public sealed record SemanticSoundResponseCandidate : SoundResponseCandidate
{
    public SemanticSoundResponseCandidate(
        string candidateId,
        long sequenceNumber,
        SoundResponseTriggerPath triggerPath,
        int sourceClassIndex,
        string sourceLabel,
        string? productCategory,
        double modelHintScore,
        IReadOnlyList<double> fullClassScores,
        string modelManifestIdentity,
        string classMapIdentity,
        string chineseCatalogIdentity,
        string aggregationPolicyIdentity,
        SoundResponseCandidateWindow window,
        IReadOnlyDictionary<string, double>? productCategoryScores = null)
        : base(candidateId, sequenceNumber, triggerPath, window)
    {
        // Only the score list is null-checked here, because ToImmutableArray is called on it at
        // once; the other arguments are checked later, in Validate.
        ArgumentNullException.ThrowIfNull(fullClassScores);
        SourceClassIndex = sourceClassIndex;
        SourceLabel = sourceLabel;
        ProductCategory = productCategory;
        ModelHintScore = modelHintScore;
        FullClassScores = fullClassScores.ToImmutableArray();
        ModelManifestIdentity = modelManifestIdentity;
        ClassMapIdentity = classMapIdentity;
        ChineseCatalogIdentity = chineseCatalogIdentity;
        AggregationPolicyIdentity = aggregationPolicyIdentity;
        // When no score map is passed in, one is built from the hint: category "X" with hint 0.8
        // gives {X: 0.8}, and a null category gives an empty map.
        productCategoryScores ??= productCategory is null
            ? new Dictionary<string, double>()
            : new Dictionary<string, double> { [productCategory] = modelHintScore };
        // The ordinal comparer makes keys case-sensitive, which matches the case-sensitive enum
        // parsing in Validate.
        ProductCategoryScores = productCategoryScores.ToImmutableDictionary(StringComparer.Ordinal);
    }

    /// <summary>Model class index.</summary>
    public int SourceClassIndex { get; init; }

    public string SourceLabel { get; init; }

    /// <summary>Optional concrete product category.</summary>
    public string? ProductCategory { get; init; }

    public double ModelHintScore { get; init; }

    /// <summary>All 521 unfiltered model output probabilities.</summary>
    public ImmutableArray<double> FullClassScores { get; private init; }

    public string ModelManifestIdentity { get; init; }
    public string ClassMapIdentity { get; init; }
    public string ChineseCatalogIdentity { get; init; }
    public string AggregationPolicyIdentity { get; init; }

    /// <summary>Concrete product category scores.</summary>
    public ImmutableDictionary<string, double> ProductCategoryScores { get; private init; }

    /// <summary>
    /// The constructor enforces none of these rules, so a candidate is only known to be well formed
    /// after this method returns without throwing.
    /// </summary>
    public override void Validate()
    {
        base.Validate();
        // Only these three trigger paths include a semantic stage; a candidate with any other path
        // fails the check below.
        var hasSemanticStage = TriggerPath is
            SoundResponseTriggerPath.ProductCategory or
            SoundResponseTriggerPath.Combined or
            SoundResponseTriggerPath.RawYamNet;
        // The index range 0 to 520 matches the required array length of 521. IsDefault is tested
        // before Length, because reading Length on a default ImmutableArray fails.
        if (!hasSemanticStage ||
            SourceClassIndex is < 0 or > 520 ||
            string.IsNullOrWhiteSpace(SourceLabel) ||
            ModelHintScore is < 0 or > 1 ||
            FullClassScores.IsDefault ||
            FullClassScores.Length != 521 ||
            string.IsNullOrWhiteSpace(ModelManifestIdentity) ||
            string.IsNullOrWhiteSpace(ClassMapIdentity) ||
            string.IsNullOrWhiteSpace(ChineseCatalogIdentity) ||
            string.IsNullOrWhiteSpace(AggregationPolicyIdentity))
        {
            throw new ArgumentException("Semantic candidate identity is incomplete.");
        }
        // A category is accepted only if it parses case-sensitively to a defined member of the
        // enum, so "product" does not match a member named "Product".
        if ((ProductCategory is not null) &&
            (!Enum.TryParse(ProductCategory, ignoreCase: false, out SoundResponseProductCategory category) ||
            !Enum.IsDefined(category)))
        {
            throw new ArgumentException("A semantic product category must be one concrete canonical product category.",
                nameof(ProductCategory));
        }
        // Every one of the 521 scores must be finite and between 0 and 1, so a NaN or a 1.2
        // anywhere rejects the whole candidate.
        if (FullClassScores.Any(score => !double.IsFinite(score) || score is < 0 or > 1))
        {
            throw new ArgumentException("Semantic scores must be finite [0, 1] values.", nameof(FullClassScores));
        }
        // Each map entry gets the same rules as ProductCategory and the class scores: the key must
        // parse to a defined category and the value must be finite and between 0 and 1.
        if (ProductCategoryScores is null ||
            ProductCategoryScores.Any(pair =>
                !Enum.TryParse(pair.Key, ignoreCase: false, out SoundResponseProductCategory probabilityCategory) ||
                !Enum.IsDefined(probabilityCategory) ||
                !double.IsFinite(pair.Value) || pair.Value is < 0 or > 1))
        {
            throw new ArgumentException("Product category scores must be canonical concrete categories with finite [0, 1] values.",
                nameof(ProductCategoryScores));
        }
    }
}

/// <summary>Editable values of a rule, taken from a rule revision.</summary>
public sealed record SoundResponseRuleDraft(
    string Name,
    bool Enabled,
    int Priority,
    string TriggerPolicyVersion,
    SoundResponseTriggerDefinition Trigger,
    SoundResponseActionDefinition Action,
    bool IsDeleted = false)
{
    /// <summary>
    /// Every editable field, including the deletion flag, is carried over unchanged from the
    /// revision.
    /// </summary>
    public static SoundResponseRuleDraft FromRevision(SoundResponseRuleRevision revision)
    {
        ArgumentNullException.ThrowIfNull(revision);
        return new SoundResponseRuleDraft(
            revision.Name,
            revision.Enabled,
            revision.Priority,
            revision.TriggerPolicyVersion,
            revision.Trigger,
            revision.Action,
            revision.IsDeleted);
    }
}

public sealed record SoundResponseConfigurationResult(
    bool Succeeded,
    SoundResponseRuleRevision? Revision,
    string StatusText)
{
    /// <summary>
    /// The default comes from the Revision parameter: one revision gives a one-element list and
    /// null gives an empty one. ExclusiveSuccess replaces it with the full list.
    /// </summary>
    public IReadOnlyList<SoundResponseRuleRevision> PersistedRevisions { get; init; } =
        Revision is null ? Array.Empty<SoundResponseRuleRevision>() : [Revision];

    public static SoundResponseConfigurationResult Success(SoundResponseRuleRevision revision) =>
        new(Succeeded: true, revision ?? throw new ArgumentNullException(nameof(revision)), "规则修订已追加保存。");

    /// <summary>
    /// A deletion result must carry a tombstone, a revision marked deleted and not enabled;
    /// anything else throws.
    /// </summary>
    public static SoundResponseConfigurationResult DeletedSuccess(SoundResponseRuleRevision revision)
    {
        ArgumentNullException.ThrowIfNull(revision);
        if (!revision.IsDeleted || revision.Enabled)
        {
            throw new ArgumentException("删除结果必须是已停用的墓碑修订。", nameof(revision));
        }
        return new SoundResponseConfigurationResult(true, revision, $"已删除“{revision.Name}”。");
    }

    public static SoundResponseConfigurationResult ExclusiveSuccess(
        SoundResponseRuleRevision enabledRevision,
        IReadOnlyList<SoundResponseRuleRevision> persistedRevisions,
        int automaticallyDisabledCount)
    {
        ArgumentNullException.ThrowIfNull(enabledRevision);
        ArgumentNullException.ThrowIfNull(persistedRevisions);
        // The list must be non-empty, hold exactly one enabled revision, and contain an entry with
        // the same RuleId and Revision as the enabled revision.
        if (!enabledRevision.Enabled ||
            persistedRevisions.Count == 0 ||
            persistedRevisions.Count(revision => revision.Enabled) != 1 ||
            !persistedRevisions.Any(revision =>
                revision.RuleId == enabledRevision.RuleId &&
                revision.Revision == enabledRevision.Revision))
        {
            throw new ArgumentException("Exclusive activation result is not internally consistent.");
        }

        // This is used only to name the rule in the status text when exactly one rule was
        // disabled; it is the first disabled revision belonging to a different rule.
        var automaticallyDisabledRule = persistedRevisions.FirstOrDefault(revision =>
            !revision.Enabled && revision.RuleId != enabledRevision.RuleId);
        // There are three wordings: none disabled, one disabled and named, and a count. If the
        // count is 1 but no other rule's disabled revision is in the list, the count wording with
        // 1 is used.
        var statusText = automaticallyDisabledCount == 0
            ? $"已启用“{enabledRevision.Name}”；全局响应开关未改变。"
            : automaticallyDisabledCount == 1 && automaticallyDisabledRule is not null
                ? $"已启用“{enabledRevision.Name}”，并停用“{automaticallyDisabledRule.Name}”；全局响应开关未改变。"
                : $"已启用“{enabledRevision.Name}”，并自动停用原有 {automaticallyDisabledCount} 条规则；全局响应开关未改变。";

        // ToArray copies the caller's list into a new array held by the result.
        return new SoundResponseConfigurationResult(true, enabledRevision, statusText)
        {
            PersistedRevisions = persistedRevisions.ToArray()
        };
    }

    /// <summary>
    /// Failures carry no revision, so PersistedRevisions is empty. Blank or whitespace status text
    /// is replaced by a default message.
    /// </summary>
    public static SoundResponseConfigurationResult Failure(string statusText) =>
        new(false, null, string.IsNullOrWhiteSpace(statusText) ? "规则修订未保存。" : statusText);
}
