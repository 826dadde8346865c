/*
 * Turns the stored classification revisions of one noise event into display text for a read-only
 * history panel. The history view model runs a generation-guarded load cycle. BeginLoad clears the
 * list and returns a new generation. Only a TryApplyLoaded or TryReportLoadFailure call that
 * carries that same generation, while the state is still Loading, may change the state, so results
 * from superseded loads are dropped. Applied revisions are validated, sorted newest first and
 * wrapped in per-revision view models, which build their child projections once in their
 * constructors. Every state change raises notifications for all derived properties together.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using ValdeNo.Application.Classification;
using ValdeNo.Core.Monitoring;
using ValdeNo.Core.Time;

namespace ValdeNo.Presentation.ViewModels;

/// <summary>
/// Holds the revision list and load state for a single event. The UI binds to its computed flags
/// and status text, which are all derived from the state field and the list.
/// </summary>
public sealed class ClassificationRevisionHistoryViewModel : ObservableObject
{
    /// <summary>
    /// Wraps the mutable list so bindings see Add and Clear notifications while callers cannot
    /// change the contents.
    /// </summary>
    private readonly ReadOnlyObservableCollection<ClassificationRevisionViewModel> _readOnlyRevisions;
    private readonly string _readOnlyNoticeText =
        "此处仅显示 SQLite 中已追加的历史修订；不会启动声音分类，不会保存或改写事件记录，也不会删除任何记录。";
    private readonly ObservableCollection<ClassificationRevisionViewModel> _revisions = new();
    /// <summary>
    /// Counter that identifies the most recent BeginLoad. Any apply or failure report must present
    /// this exact value to take effect.
    /// </summary>
    private long _loadGeneration;
    private ClassificationRevisionHistoryLoadState _loadState;

    public ClassificationRevisionHistoryViewModel(NoiseEventId eventId)
    {
        // An empty identifier is rejected up front, because ValidateHistory compares every
        // incoming revision's event id against EventId.
        if (eventId.Value == Guid.Empty)
        {
            throw new ArgumentException("A classification revision history requires a non-empty event identifier.", nameof(eventId));
        }

        EventId = eventId;
        _readOnlyRevisions = new ReadOnlyObservableCollection<ClassificationRevisionViewModel>(_revisions);
    }

    public NoiseEventId EventId { get; }

    public long LoadGeneration => _loadGeneration;

    public ClassificationRevisionHistoryLoadState LoadState => _loadState;

    public ReadOnlyObservableCollection<ClassificationRevisionViewModel> Revisions => _readOnlyRevisions;

    public bool HasRevisions => _revisions.Count > 0;

    /// <summary>
    /// The list is also empty while Loading or Failed, but this stays false then, so "no revision"
    /// is shown only after a load has completed.
    /// </summary>
    public bool HasNoRevision => LoadState == ClassificationRevisionHistoryLoadState.Loaded && !HasRevisions;

    public bool HasLoadFailure => LoadState == ClassificationRevisionHistoryLoadState.Failed;

    public bool IsLoading => LoadState == ClassificationRevisionHistoryLoadState.Loading;

    /// <summary>
    /// The first element is the newest, because TryApplyLoaded sorts by revision number in
    /// descending order.
    /// </summary>
    public ClassificationRevisionViewModel? LatestRevision => _revisions.FirstOrDefault();

    /// <summary>
    /// Switch arms are tested in order. The empty-Loaded arm comes before the general Loaded arm,
    /// so LatestRevision has an element when CreateLoadedStatusText is reached.
    /// </summary>
    public string StatusText => LoadState switch
    {
        ClassificationRevisionHistoryLoadState.NotLoaded =>
            "分类分析历史尚未读取；当前后续分类不可用。无修订不等同于“未知杂音”。",
        ClassificationRevisionHistoryLoadState.Loading =>
            "正在仅读取本机追加的分类修订；不会启动模型、保存或改写事件。",
        ClassificationRevisionHistoryLoadState.Failed =>
            "无法读取本机分类分析历史；当前后续分类不可用。原事件与捕获时分类快照均未被更改。",
        ClassificationRevisionHistoryLoadState.Loaded when !HasRevisions =>
            "尚未分析；当前后续分类不可用。没有模型修订，不标记为“未知杂音”。",
        ClassificationRevisionHistoryLoadState.Loaded => CreateLoadedStatusText(LatestRevision!),
        _ => "分类分析历史状态未知；当前后续分类不可用。"
    };

    public string ReadOnlyNoticeText => _readOnlyNoticeText;

    public long BeginLoad()
    {
        // Wraps from long.MaxValue to 1 instead of overflowing. The value never returns to 0, the
        // value before any load began.
        _loadGeneration = _loadGeneration == long.MaxValue ? 1 : _loadGeneration + 1;
        // Clearing now keeps rows from a previous load off screen while the new load is pending.
        _revisions.Clear();
        _loadState = ClassificationRevisionHistoryLoadState.Loading;
        RaiseHistoryStateChanged();
        return _loadGeneration;
    }

    public bool TryApplyLoaded(
        long generation,
        IEnumerable<EventClassificationRevision> revisions)
    {
        ArgumentNullException.ThrowIfNull(revisions);

        // Rejects stale or repeated results. For example, if BeginLoad returned 3 and a later call
        // returned 4, a late TryApplyLoaded(3, …) returns false and changes nothing. A second
        // apply with 4 also returns false, because the state is no longer Loading.
        if (generation != _loadGeneration
            || LoadState != ClassificationRevisionHistoryLoadState.Loading)
        {
            return false;
        }

        // Materialised once so that validation and sorting work on the same snapshot, and the
        // source sequence is enumerated a single time.
        var revisionArray = revisions.ToArray();
        // Throws before anything is mutated. On invalid input the exception reaches the caller,
        // and the history stays in Loading with an empty list.
        ValidateHistory(revisionArray);
        // Newest revision first. Projections are built completely before the list is touched, so a
        // constructor that throws leaves the list unchanged.
        var projections = revisionArray
            .OrderByDescending(revision => revision.RevisionNumber)
            .ThenByDescending(revision => revision.CreatedAtUtc)
            .ThenByDescending(revision => revision.Id.Value)
            .Select(revision => new ClassificationRevisionViewModel(revision))
            .ToArray();

        _revisions.Clear();
        foreach (var projection in projections)
        {
            _revisions.Add(projection);
        }

        _loadState = ClassificationRevisionHistoryLoadState.Loaded;
        RaiseHistoryStateChanged();
        return true;
    }

    /// <summary>
    /// The same generation and Loading guard as TryApplyLoaded. On success it empties the list and
    /// moves to Failed, which StatusText and HasLoadFailure reflect.
    /// </summary>
    public bool TryReportLoadFailure(long generation)
    {
        if (generation != _loadGeneration
            || LoadState != ClassificationRevisionHistoryLoadState.Loading)
        {
            return false;
        }

        _revisions.Clear();
        _loadState = ClassificationRevisionHistoryLoadState.Failed;
        RaiseHistoryStateChanged();
        return true;
    }

    /// <summary>
    /// Builds the status line from the newest revision's availability, reusing its number and
    /// decision text.
    /// </summary>
    private static string CreateLoadedStatusText(ClassificationRevisionViewModel latest) =>
        latest.Availability switch
        {
            ClassificationRevisionAvailability.Available =>
                $"已读取 {latest.RevisionNumberText}：{latest.DecisionText}。分类仅为声音类别提示，不表示方向、房间或具体来源。",
            ClassificationRevisionAvailability.InsufficientEvidence =>
                $"已读取 {latest.RevisionNumberText}：{latest.DecisionText}。该状态表示产品粗分类没有可靠类别；原始模型提示不构成来源归因。",
            ClassificationRevisionAvailability.Unavailable =>
                $"已读取 {latest.RevisionNumberText}：分类不可用。该状态表示该次分析没有可用模型输出。",
            _ => "已读取分类修订，但其可用性状态未知；当前后续分类不可用。"
        };

    /// <summary>
    /// Each revision must be non-null, belong to this event, and have an id and revision number not
    /// seen before in the batch. For example, revision numbers 1, 2, 2 throw an ArgumentException
    /// when the third is reached.
    /// </summary>
    private void ValidateHistory(IEnumerable<EventClassificationRevision> revisions)
    {
        var ids = new HashSet<EventClassificationRevisionId>();
        var revisionNumbers = new HashSet<int>();
        foreach (var revision in revisions)
        {
            ArgumentNullException.ThrowIfNull(revision, nameof(revisions));
            if (revision.EventId != EventId)
            {
                throw new ArgumentException("A classification revision cannot be projected under a different event.", nameof(revisions));
            }

            // If the id is a repeat, the short-circuit skips adding the revision number, but the
            // throw follows either way.
            if (!ids.Add(revision.Id) || !revisionNumbers.Add(revision.RevisionNumber))
            {
                throw new ArgumentException("A classification revision history cannot repeat an identifier or revision number.", nameof(revisions));
            }
        }
    }

    /// <summary>
    /// All derived properties are recomputed from the state and the list, so every one is raised
    /// after any transition. Revisions is included even though the collection reference itself does
    /// not change.
    /// </summary>
    private void RaiseHistoryStateChanged()
    {
        OnPropertyChanged(nameof(LoadGeneration));
        OnPropertyChanged(nameof(LoadState));
        OnPropertyChanged(nameof(Revisions));
        OnPropertyChanged(nameof(HasRevisions));
        OnPropertyChanged(nameof(HasNoRevision));
        OnPropertyChanged(nameof(HasLoadFailure));
        OnPropertyChanged(nameof(IsLoading));
        OnPropertyChanged(nameof(LatestRevision));
        OnPropertyChanged(nameof(StatusText));
    }
}

/// <summary>
/// Wraps one stored revision. Child projections and the raw-label projection are computed once in
/// the constructor, and the text properties are rebuilt on each read.
/// </summary>
public sealed class ClassificationRevisionViewModel
{
    private readonly EventClassificationRevision _revision;
    private readonly ClassificationAggregateViewModel[] _aggregates;
    private readonly ClassificationRawWindowViewModel[] _rawWindows;
    private readonly ClassificationFailureWindowViewModel[] _failureWindows;
    private readonly ClassificationMappingEntryViewModel[] _mappingEntries;
    private readonly RawLabelDisplayProjection? _rawLabelDisplay;

    public ClassificationRevisionViewModel(EventClassificationRevision revision)
    {
        _revision = revision ?? throw new ArgumentNullException(nameof(revision));
        _aggregates = revision.Analysis.CategoryAggregates
            .Select(aggregate => new ClassificationAggregateViewModel(aggregate))
            .ToArray();
        _rawWindows = revision.Analysis.RawFrames
            .Select(frame => new ClassificationRawWindowViewModel(frame))
            .ToArray();
        _failureWindows = revision.Analysis.Failures
            .Select(failure => new ClassificationFailureWindowViewModel(failure))
            .ToArray();
        // Mapping entries are ordered by source class index for a stable display order, whatever
        // order the stored mapping holds them in.
        _mappingEntries = revision.Analysis.Request.Mapping.Entries
            .OrderBy(entry => entry.SourceClassIndex)
            .Select(entry => new ClassificationMappingEntryViewModel(entry))
            .ToArray();
        // A null result selects the fallback wording in AvailabilityText, DecisionText and
        // RawLabelDisplayText.
        _rawLabelDisplay = RawLabelDisplayProjector.TryProject(revision.Analysis.RawFrames);
    }

    public EventClassificationRevision Source => _revision;

    public int RevisionNumber => _revision.RevisionNumber;

    public ClassificationRevisionAvailability Availability => _revision.Availability;

    public EventClassificationDecision Decision => _revision.Analysis.Decision;

    public string RevisionNumberText =>
        "修订 #" + RevisionNumber.ToString(CultureInfo.InvariantCulture);

    public string CreatedAtText => "创建（UTC）：" + FormatUtc(_revision.CreatedAtUtc);

    /// <summary>
    /// For InsufficientEvidence, the wording depends on whether a raw-label projection exists.
    /// </summary>
    public string AvailabilityText => Availability switch
    {
        ClassificationRevisionAvailability.Available => "可用结果（仅为疑似声音类别）",
        ClassificationRevisionAvailability.InsufficientEvidence =>
            _rawLabelDisplay is null
                ? "未知杂音（已有模型输出，未达到可靠类别条件）"
                : "产品粗分类没有可靠类别（已保留不受家庭映射限制的原始模型提示）",
        ClassificationRevisionAvailability.Unavailable => "分类不可用（本次分析未产生可用模型输出）",
        _ => "分类状态未知"
    };

    /// <summary>
    /// For Available, the text joins the category name, the confidence rounded to a whole percent
    /// (0.873 becomes 87) and the raw-label hint.
    /// </summary>
    public string DecisionText => Availability switch
    {
        ClassificationRevisionAvailability.Available =>
            "疑似" + ProductSoundCategoryText.DisplayName(Decision.Category)
            + " · " + Decision.Confidence.ToString("P0", CultureInfo.InvariantCulture)
            + " 置信度；" + RawLabelDisplayText,
        ClassificationRevisionAvailability.InsufficientEvidence =>
            _rawLabelDisplay is null
                ? "未知杂音（已有模型输出，但没有可靠类别）"
                : RawLabelDisplayText + "；产品粗分类没有可靠类别；以上为不受家庭映射限制的原始模型提示。",
        ClassificationRevisionAvailability.Unavailable => "分类不可用（无可用模型输出）",
        _ => "分类状态未知"
    };

    public RawLabelDisplayProjection? RawLabelDisplay => _rawLabelDisplay;

    /// <summary>
    /// The label is taken from the Chinese catalog, falling back to the source label, then passed
    /// through ForUser and flattened. A projection with 2 supporting windows out of 3 shows "2/3 窗"
    /// with its source class index.
    /// </summary>
    public string RawLabelDisplayText =>
        _rawLabelDisplay is null
            ? "原始模型提示：最近三个成功模型窗未形成稳定标签。"
            : "原始模型提示："
                + DisplaySingleLine(SoundClassificationDisplayLabel.ForUser(YamNetChineseDisplayLabelCatalog.GetChineseLabelOrFallback(
                    _rawLabelDisplay.SourceClassIndex,
                    _rawLabelDisplay.SourceLabel)))
                + " · "
                + _rawLabelDisplay.MedianConfidence.ToString("P0", CultureInfo.InvariantCulture)
                + "（"
                + _rawLabelDisplay.SupportingWindowCount.ToString(CultureInfo.InvariantCulture)
                + "/"
                + _rawLabelDisplay.WindowCount.ToString(CultureInfo.InvariantCulture)
                + " 窗；原始类别 #"
                + _rawLabelDisplay.SourceClassIndex.ToString(CultureInfo.InvariantCulture)
                + "）";

    public string DecisionExplanationText => "判定说明：" + DisplaySingleLine(Decision.Explanation);

    /// <summary>
    /// Reports only whether an overall failure reason exists. The reason text itself is not placed
    /// in the UI.
    /// </summary>
    public string FailureReasonText => _revision.FailureReason is null
        ? "本次修订没有整体失败原因；单窗失败（如有）单独保留在下方。"
        : "本次分析未产生可用模型输出；详细失败原因已保留在本机诊断记录中。";

    /// <summary>
    /// One item per line, joined with Environment.NewLine. Free-text values are flattened so that
    /// embedded breaks cannot split an item, and hash strings are appended as stored.
    /// </summary>
    public string AssetIdentityText
    {
        get
        {
            var newLine = Environment.NewLine;
            return string.Join(
                newLine,
                "模型版本："
                    + DisplaySingleLine(_revision.Analysis.ModelVersion),
                "映射版本："
                    + DisplaySingleLine(_revision.Analysis.MappingVersion),
                "聚合版本："
                    + DisplaySingleLine(_revision.Analysis.Request.Provenance.AggregatorVersion)
                    + " · 适配器："
                    + DisplaySingleLine(_revision.Analysis.Request.Provenance.ClassifierAdapter),
                "模型来源："
                    + DisplaySingleLine(_revision.Assets.ModelAssetProvenance),
                "模型 SHA-256："
                    + _revision.Assets.ModelAssetSha256,
                "映射定义来源："
                    + DisplaySingleLine(_revision.Analysis.Request.Mapping.SourceProvenance),
                "映射来源："
                    + DisplaySingleLine(_revision.Assets.MappingAssetProvenance),
                "映射 SHA-256："
                    + _revision.Assets.MappingAssetSha256);
        }
    }

    /// <summary>
    /// Unknown monotonic epochs appear as a placeholder instead of a value, through FormatEpoch.
    /// </summary>
    public string ExecutionContextText
    {
        get
        {
            var newLine = Environment.NewLine;
            return string.Join(
                newLine,
                "分析（UTC）："
                    + FormatUtc(_revision.Analysis.Request.AnalyzedAtUtc),
                "创建单调纪元："
                    + FormatEpoch(_revision.CreatedMonotonicEpoch)
                    + " · 分析单调纪元："
                    + FormatEpoch(_revision.Analysis.Request.AnalyzedMonotonicEpoch),
                "源音频单调纪元："
                    + FormatEpoch(_revision.SourceMonotonicEpoch),
                "可重放负载 SHA-256："
                    + _revision.CanonicalPayloadSha256);
        }
    }

    public IReadOnlyList<ClassificationAggregateViewModel> Aggregates => _aggregates;

    public IReadOnlyList<ClassificationRawWindowViewModel> RawWindows => _rawWindows;

    public IReadOnlyList<ClassificationFailureWindowViewModel> FailureWindows => _failureWindows;

    public IReadOnlyList<ClassificationMappingEntryViewModel> MappingEntries => _mappingEntries;

    public string WindowSummaryText =>
        "成功模型窗 "
        + RawWindows.Count.ToString(CultureInfo.InvariantCulture)
        + " 个；失败窗 "
        + FailureWindows.Count.ToString(CultureInfo.InvariantCulture)
        + " 个。每窗保留半开源覆盖区间；窗口之间可能存在间隙，未推断连续音频。";

    /// <summary>
    /// An empty aggregate list gets its own sentence. Otherwise each aggregate's DetailText is
    /// joined with full-width semicolons.
    /// </summary>
    public string AggregateSummaryText => Aggregates.Count == 0
        ? "没有可用于类别聚合的成功窗口。"
        : string.Join("；", Aggregates.Select(aggregate => aggregate.DetailText));

    public string MappingSummaryText =>
        "保留映射条目 "
        + MappingEntries.Count.ToString(CultureInfo.InvariantCulture)
        + " 个；仅当原始类别索引和标签同时匹配时才映射到产品类别。";

    /// <summary>
    /// Converts to UTC first, so a value stored with a +08:00 offset is shown eight hours earlier,
    /// with millisecond precision.
    /// </summary>
    private static string FormatUtc(DateTimeOffset value) =>
        value.ToUniversalTime().ToString(
            "yyyy-MM-dd HH:mm:ss.fff 'UTC'",
            CultureInfo.InvariantCulture);

    private static string FormatEpoch(MonotonicEpochId epoch) =>
        epoch.IsUnknown ? "旧记录未提供" : epoch.Value.ToString("D", CultureInfo.InvariantCulture);

    /// <summary>
    /// Prints both the wall-clock and monotonic coverage as half-open ranges, with "[" for the
    /// inclusive start and ")" for the exclusive end.
    /// </summary>
    internal static string FormatCoverage(
        DateTimeOffset sourceCoverageStartUtc,
        MonotonicTimestamp sourceCoverageStart,
        DateTimeOffset sourceCoverageEndExclusiveUtc,
        MonotonicTimestamp sourceCoverageEndExclusive) =>
        "源覆盖 ["
        + FormatUtc(sourceCoverageStartUtc)
        + ", "
        + FormatUtc(sourceCoverageEndExclusiveUtc)
        + ")；源单调 ["
        + sourceCoverageStart.Elapsed.ToString("c", CultureInfo.InvariantCulture)
        + ", "
        + sourceCoverageEndExclusive.Elapsed.ToString("c", CultureInfo.InvariantCulture)
        + ")";

    /// <summary>
    /// CR and LF are replaced separately, so "a\r\nb" becomes "a  b" with two spaces. Trim removes
    /// only leading and trailing whitespace.
    /// </summary>
    internal static string DisplaySingleLine(string value) =>
        value.Replace("\r", " ", StringComparison.Ordinal)
            .Replace("\n", " ", StringComparison.Ordinal)
            .Trim();
}

/// <summary>
/// Thin wrapper over one category aggregate. Its DetailText is what AggregateSummaryText joins.
/// </summary>
public sealed class ClassificationAggregateViewModel
{
    private readonly EventCategoryAggregate _aggregate;

    public ClassificationAggregateViewModel(EventCategoryAggregate aggregate)
    {
        _aggregate = aggregate ?? throw new ArgumentNullException(nameof(aggregate));
    }

    public ProductSoundCategory Category => _aggregate.Category;

    public int ContributingWindowCount => _aggregate.ContributingWindowCount;

    public double MedianConfidence => _aggregate.MedianConfidence;

    public double HighPercentileConfidence => _aggregate.HighPercentileConfidence;

    /// <summary>
    /// Formats the window count and both confidences as whole percentages under invariant culture,
    /// so the output does not depend on the user's locale.
    /// </summary>
    public string DetailText =>
        ProductSoundCategoryText.DisplayName(Category)
        + "："
        + ContributingWindowCount.ToString(CultureInfo.InvariantCulture)
        + " 窗，中位置信度 "
        + MedianConfidence.ToString("P0", CultureInfo.InvariantCulture)
        + "，第 75 百分位置信度 "
        + HighPercentileConfidence.ToString("P0", CultureInfo.InvariantCulture);
}
