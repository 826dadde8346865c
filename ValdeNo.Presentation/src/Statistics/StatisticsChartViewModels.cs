/*
 * Turns application-layer noise-event statistics into immutable display objects for the statistics
 * trend chart, calendar, hourly chart, category list and per-event tooltips. Each class validates
 * its input in its constructor and builds display strings on every property read, using the
 * invariant culture so numbers and dates do not follow the user's locale. Trend points take their
 * count from a daily record's event ids, and hourly bars scale against a maximum passed in by the
 * caller. Calendar heat cells are built only through a static factory that finds the batch's
 * maximum count before assigning levels.
 */
using System.Collections.Immutable;
using System.Globalization;
using ValdeNo.Application.Statistics;

namespace ValdeNo.Presentation.Statistics;

/// <summary>
/// Chart-only projection of one saved calendar day's independent event count. It deliberately
/// does not expose audio payloads, reviews, or reconstruction.
/// </summary>
public sealed class NoiseEventTrendPointViewModel
{
    private readonly DateOnly _date;
    private readonly int _eventCount;

    public NoiseEventTrendPointViewModel(DailyNoiseEventStatisticsViewModel daily)
    {
        ArgumentNullException.ThrowIfNull(daily);
        _date = daily.Date;
        // The count is the length of the day's event id list, not the record's own EventCount; a
        // day with three ids yields a point of 3.
        _eventCount = daily.EventIds.Length;
    }

    public NoiseEventTrendPointViewModel(DateOnly date, int eventCount)
    {
        // Zero is allowed, so days with no events can still be plotted; only negative counts are
        // rejected.
        ArgumentOutOfRangeException.ThrowIfNegative(eventCount);
        _date = date;
        _eventCount = eventCount;
    }

    public DateOnly Date => _date;
    public int EventCount => _eventCount;
    /// <summary>
    /// "M/d" drops leading zeros and the year, which keeps axis labels short; the tooltip below
    /// carries the full date.
    /// </summary>
    public string DateText => Date.ToString("M/d", CultureInfo.InvariantCulture);
    public string ToolTipText =>
        $"{Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)} · {EventCount.ToString(CultureInfo.InvariantCulture)} 次噪音事件";
}

/// <summary>
/// Calendar cell that is either a real day or the shared spacer; callers tell them apart by whether
/// Date is null.
/// </summary>
public sealed class StatisticsCalendarDayViewModel
{
    /// <summary>
    /// One shared spacer instance built with the private constructor, so its Date is null, its
    /// counts are zero and it is not selected.
    /// </summary>
    public static StatisticsCalendarDayViewModel Empty { get; } = new();

    /// <summary>
    /// A real day cell. A null <see cref="Date"/> marks the empty spacer used only for a
    /// month's leading offset; it has no date, event count, heat, or selection state.
    /// </summary>
    public StatisticsCalendarDayViewModel(
        DateOnly date,
        int eventCount,
        int heatLevel,
        bool isSelected)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(eventCount);
        // Heat must stay within 0 through 4, the same range CalendarHeatDayViewModel produces.
        if (heatLevel is < 0 or > 4) throw new ArgumentOutOfRangeException(nameof(heatLevel));
        Date = date;
        EventCount = eventCount;
        HeatLevel = heatLevel;
        IsSelected = isSelected;
    }

    private StatisticsCalendarDayViewModel()
    {
    }

    public DateOnly? Date { get; }
    public bool IsSelected { get; }
    public int EventCount { get; }
    public int HeatLevel { get; }
    /// <summary>
    /// The spacer shows no day number because a null Date falls through to the empty string.
    /// </summary>
    public string DayNumberText => Date?.Day.ToString(CultureInfo.InvariantCulture) ?? string.Empty;

    /// <summary>
    /// Screen readers get nothing for the spacer, and the full date plus count for a real day.
    /// </summary>
    public string AccessibilityText => Date is { } date
        ? $"{date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)}，{EventCount.ToString(CultureInfo.InvariantCulture)} 次噪音事件"
        : string.Empty;
}

public sealed class DailyNoiseEventStatisticsViewModel
{
    private readonly DailyNoiseEventStatistics _statistics;

    public DailyNoiseEventStatisticsViewModel(DailyNoiseEventStatistics statistics)
    {
        _statistics = statistics ?? throw new ArgumentNullException(nameof(statistics));
    }

    public DateOnly Date => _statistics.Date;
    /// <summary>
    /// NoiseEventTrendPointViewModel takes its event count from the length of this array.
    /// </summary>
    public ImmutableArray<Core.Monitoring.NoiseEventId> EventIds => _statistics.EventIds;

    /// <summary>
    /// "c" renders the duration as [d.]hh:mm:ss[.fffffff], and "0.#" keeps at most one decimal, so
    /// 72.46 dBA shows as "72.5" and 72.0 as "72".
    /// </summary>
    public string SummaryText =>
        $"{Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)} · {_statistics.EventCount.ToString(CultureInfo.InvariantCulture)} 条 · " +
        $"{_statistics.TotalDuration:c} · 最高保存峰值 " +
        $"{_statistics.PeakDecibelsA.ToString("0.#", CultureInfo.InvariantCulture)} dBA";
}

/// <summary>
/// Pure hourly projection for the review macro chart. The value is relative to the supplied
/// maximum; no event payloads or reconstructions are used.
/// </summary>
public sealed class HourlyNoiseEventStatisticsViewModel : IHourlyCountStatisticsPoint
{
    private readonly HourlyNoiseEventStatistics _statistics;
    /// <summary>
    /// Denominator for ChartValue; fixed at construction and never below this hour's own count.
    /// </summary>
    private readonly int _maximumEventCount;

    public HourlyNoiseEventStatisticsViewModel(
        HourlyNoiseEventStatistics statistics,
        int? maximumEventCount = null)
    {
        _statistics = statistics ?? throw new ArgumentNullException(nameof(statistics));
        // Without a maximum, the hour is scaled against itself, so a non-empty hour charts at 100
        // and an empty one at 0.
        _maximumEventCount = maximumEventCount ?? statistics.EventCount;
        ArgumentOutOfRangeException.ThrowIfNegative(_maximumEventCount);
        // Rejecting counts above the maximum keeps ChartValue within 0 to 100.
        if (_statistics.EventCount > _maximumEventCount)
        {
            throw new ArgumentException(
                "An hourly event count cannot exceed the supplied chart maximum.",
                nameof(maximumEventCount));
        }
    }

    public int Hour => _statistics.Hour;
    public ImmutableArray<Core.Monitoring.NoiseEventId> EventIds => _statistics.EventIds;
    public int EventCount => _statistics.EventCount;

    /// <summary>
    /// Percentage of the maximum: 3 events against a maximum of 12 gives 25. A zero maximum returns
    /// 0 to avoid dividing by zero, and the constructor then forces the count to 0 as well.
    /// </summary>
    public double ChartValue => _maximumEventCount == 0
        ? 0
        : EventCount / (double)_maximumEventCount * 100;

    /// <summary>
    /// Only hours 0, 3, 6 … 21 get a label such as "03:00"; the others return empty so the axis is
    /// not crowded.
    /// </summary>
    public string AxisLabelText => Hour % 3 == 0
        ? $"{Hour:D2}:00"
        : string.Empty;

    public string PeakValueText => _statistics.PeakDecibelsA is { } peak
        ? $"{peak.ToString("0.#", CultureInfo.InvariantCulture)} dBA"
        : "—";

    /// <summary>
    /// The end hour wraps at midnight, so hour 23 reads "23:00—00:00".
    /// </summary>
    public string HourRangeText => $"{Hour:D2}:00—{(Hour + 1) % 24:D2}:00";

    /// <summary>
    /// The non-empty branch expects a peak whenever the count is above zero; a null peak there
    /// would make the Value access throw InvalidOperationException.
    /// </summary>
    public string SummaryText => EventCount == 0
        ? $"{HourRangeText} · 无事件"
        : $"{HourRangeText} · {EventCount.ToString(CultureInfo.InvariantCulture)} 条 · " +
            $"{_statistics.TotalDuration:c} · 最高保存峰值 " +
            $"{_statistics.PeakDecibelsA!.Value.ToString("0.#", CultureInfo.InvariantCulture)} dBA";
}

/// <summary>
/// Pure presentation projection for the review calendar's saved-day heat.
/// </summary>
public sealed class CalendarHeatDayViewModel
{
    private readonly DailyNoiseEventStatistics _statistics;
    private readonly int _heatLevel;

    /// <summary>
    /// The constructor is private, so instances come only from Create and every heat level is
    /// relative to the batch it was built with.
    /// </summary>
    private CalendarHeatDayViewModel(DailyNoiseEventStatistics statistics, int heatLevel)
    {
        _statistics = statistics ?? throw new ArgumentNullException(nameof(statistics));
        _heatLevel = heatLevel;
    }

    public DateOnly Date => _statistics.Date;
    public int EventCount => _statistics.EventCount;
    public int HeatLevel => _heatLevel;
    /// <summary>
    /// "MM-dd" pads to two digits so the cells line up.
    /// </summary>
    public string DayText => Date.ToString("MM-dd", CultureInfo.InvariantCulture);
    public string ToolTipText =>
        $"{Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)} · {EventCount.ToString(CultureInfo.InvariantCulture)} 条事件 · " +
        $"实际重叠 {_statistics.TotalDuration:c}";
    public string AccessibilityText => $"按保存日历筛选 {ToolTipText}";

    /// <summary>
    /// Builds ordered review-day cells with linear volume-independent heat levels:
    /// zero, then one through four. The highest non-empty day is always the strongest overall;
    /// every non-empty day has a visible baseline even when that maximum is one.
    /// </summary>
    public static ImmutableArray<CalendarHeatDayViewModel> Create(
        ImmutableArray<DailyNoiseEventStatistics> daily)
    {
        // The check covers a default array as well as an empty one, and it is needed because Max
        // throws on an empty sequence.
        if (daily.IsDefaultOrEmpty) return ImmutableArray<CalendarHeatDayViewModel>.Empty;
        // The maximum is taken across the whole unordered batch before sorting, so each day's heat
        // level is relative to the busiest day.
        int maximumCount = daily.Max(static item => item.EventCount);
        // Cells come out in ascending date order; OrderBy is stable, so equal dates keep their
        // input order.
        return daily.OrderBy(static item => item.Date)
            .Select(item => new CalendarHeatDayViewModel(
                item,
                CalculateHeatLevel(item.EventCount, maximumCount)))
            .ToImmutableArray();
    }

    private static int CalculateHeatLevel(int count, int maximumCount)
    {
        // Empty days get level 0, so only days with events are shaded.
        if (count <= 0 || maximumCount <= 0) return 0;
        // When the busiest day has one event, every non-empty day gets the strongest level instead
        // of being scaled.
        if (maximumCount == 1) return 4;
        // Level is 1 + round(3·count/max), with midpoints rounded away from zero. With a maximum
        // of 10, count 10 gives 4, count 5 gives 1+round(1.5)=3, count 2 gives 1+round(0.6)=2, and
        // count 1 gives 1+round(0.3)=1. The clamp keeps the result within 1 to 4.
        return Math.Clamp(
            1 + (int)Math.Round(3 * count / (double)maximumCount, MidpointRounding.AwayFromZero),
            1,
            4);
    }
}

/// <summary>
/// Pure presentation projection for one saved independent-event category count.
/// </summary>
public sealed class NoiseEventCategoryStatisticsViewModel
{
    private readonly NoiseEventCategoryStatistics _statistics;

    public NoiseEventCategoryStatisticsViewModel(NoiseEventCategoryStatistics statistics)
    {
        _statistics = statistics ?? throw new ArgumentNullException(nameof(statistics));
    }

    public NoiseEventCategory Category => _statistics.Category;
    public int EventCount => _statistics.EventCount;

    /// <summary>
    /// Enum values not listed here fall to the generic "unrecognized category" text rather than
    /// throwing.
    /// </summary>
    public string CategoryText => Category switch
    {
        NoiseEventCategory.Knock => "敲击/接触",
        NoiseEventCategory.Vocalization => "说话/人声",
        NoiseEventCategory.MusicOrMedia => "音乐/电视",
        NoiseEventCategory.AnimalOrPet => "动物/宠物",
        NoiseEventCategory.ConstructionOrTool => "施工/工具",
        NoiseEventCategory.OtherAcoustic => "其他智能类别",
        NoiseEventCategory.Unknown => "未知",
        NoiseEventCategory.NotAnalyzed => "未分析",
        _ => "未识别类别"
    };

    public string SummaryText =>
        $"{CategoryText} · {EventCount.ToString(CultureInfo.InvariantCulture)} 条";

    /// <summary>
    /// The five source counts are shown side by side in a fixed order. They are not summed or
    /// checked against EventCount.
    /// </summary>
    public string SourceText =>
        "已保存分类可用 " + _statistics.DurableAvailableCount.ToString(CultureInfo.InvariantCulture) +
        " · 已保存分类未知 " + _statistics.DurableUnknownCount.ToString(CultureInfo.InvariantCulture) +
        " · 已保存分类不可用 " + _statistics.DurableUnavailableCount.ToString(CultureInfo.InvariantCulture) +
        " · 捕获快照 " + _statistics.CaptureSnapshotCount.ToString(CultureInfo.InvariantCulture) +
        " · 未分析 " + _statistics.NotAnalyzedCount.ToString(CultureInfo.InvariantCulture);
}

/// <summary>
/// Stable, immutable source/tooltip projection for one persisted event. It exposes no path or
/// review-mutation capability.
/// </summary>
public sealed class MatchingNoiseEventStatisticsViewModel
{
    private readonly NoiseEventQueryItem _item;
    private readonly Core.Monitoring.MonitoringContaminationOverlay _contamination;

    public MatchingNoiseEventStatisticsViewModel(
        NoiseEventQueryItem item,
        Core.Monitoring.MonitoringContaminationOverlay? contamination = null)
    {
        _item = item ?? throw new ArgumentNullException(nameof(item));
        // A missing overlay becomes an Unknown assessment, so ContaminationText reports that
        // playback influence cannot be judged.
        _contamination = contamination ?? new Core.Monitoring.MonitoringContaminationOverlay(
            Core.Monitoring.MonitoringContaminationAssessment.Unknown,
            null);
    }

    public NoiseEventQueryItem Source => _item;
    /// <summary>
    /// Takes the first eight characters of the id formatted with "N" and upper-cases them; a
    /// formatted value shorter than eight characters would make the range throw.
    /// </summary>
    public string EventIdText => _item.Event.Id.Value.ToString("N", CultureInfo.InvariantCulture)[..8].ToUpperInvariant();
    /// <summary>
    /// The full form keeps seconds and the UTC offset, while the compact form below drops the year,
    /// seconds and offset for narrow rows.
    /// </summary>
    public string CalendarTimeText =>
        _item.CalendarTime.StartedAt.ToString("yyyy-MM-dd HH:mm:ss zzz", CultureInfo.InvariantCulture);
    public string CompactCalendarTimeText =>
        _item.CalendarTime.StartedAt.ToString("MM-dd HH:mm", CultureInfo.InvariantCulture);

    public string CalendarBasisText => _item.CalendarTime.Basis switch
    {
        EventCalendarTimeBasis.PersistedLocalOffset => "按保存时本地 UTC 偏移",
        EventCalendarTimeBasis.LegacyUtcCompatibility => "旧记录按 UTC",
        _ => "时间基准未识别"
    };

    /// <summary>
    /// Reuses the event list's duration formatter, so durations read the same here as in that list.
    /// </summary>
    public string DurationText =>
        ViewModels.NoiseEventItemViewModel.FormatDuration(_item.Event.Duration);

    public string PeakText =>
        "保存峰值 " + _item.Event.Levels.PeakDecibelsA.ToString("0.#", CultureInfo.InvariantCulture) + " dBA";

    public string PeakValueText =>
        _item.Event.Levels.PeakDecibelsA.ToString("0.#", CultureInfo.InvariantCulture) + " dBA";

    /// <summary>
    /// Shows the revision number and disposition of the latest user review, or a "not yet reviewed"
    /// note when there is none.
    /// </summary>
    public string ReviewText => _item.LatestUserReview is { } review
        ? $"人工复核 #{review.RevisionNumber.ToString(CultureInfo.InvariantCulture)}：" +
          Application.Review.UserEventReviewDispositionText.DisplayName(review.Disposition)
        : "尚未人工复核";

    public string CalibrationText => _item.Event.Levels.CalibrationStatus switch
    {
        Core.Calibration.CalibrationStatus.NotCalibrated => "未校准",
        Core.Calibration.CalibrationStatus.DeviceAutomatic => "设备自动校准",
        Core.Calibration.CalibrationStatus.Reference => "参考校准",
        _ => "校准状态未识别"
    };

    /// <summary>
    /// Legacy records with missing metadata are checked first, so their Integrity value is not
    /// consulted.
    /// </summary>
    public string IntegrityText => _item.Event.Metadata.Availability == Core.Monitoring.EventMetadataAvailability.LegacyMissing
        ? "完整性：旧记录未提供"
        : _item.Event.Integrity == Core.Monitoring.EventIntegrityState.Clean
            ? "完整性：无已知限制"
            : "完整性：有已知限制";

    public Core.Monitoring.MonitoringContaminationOverlay Contamination => _contamination;

    /// <summary>
    /// Unlisted assessments fall back to a "state unrecognized" text. This line is the last of the
    /// seven that DashboardTooltipText joins with the platform newline.
    /// </summary>
    public string ContaminationText => _contamination.Assessment switch
    {
        Core.Monitoring.MonitoringContaminationAssessment.NoPlaybackContamination =>
            "本机播放影响：无（记录期间没有响应声音）",
        Core.Monitoring.MonitoringContaminationAssessment.ContaminatedByPlayback =>
            "本机播放影响：有（记录中包含响应声音，不能只当作外部噪音）",
        Core.Monitoring.MonitoringContaminationAssessment.LikelyContaminated =>
            "本机播放影响：可能有（响应声音与外部声音可能重叠）",
        Core.Monitoring.MonitoringContaminationAssessment.Unknown =>
            "本机播放影响：无法判断（缺少或存在冲突的记录）",
        _ => "本机播放影响：无法判断（状态未识别）"
    };

    /// <summary>Complete row-level diagnostic explanation without a redundant heat summary.</summary>
    public string DashboardTooltipText => string.Join(
        Environment.NewLine,
        CalendarTimeText,
        CalendarBasisText,
        PeakText + " · " + DurationText,
        ReviewText,
        "校准：" + CalibrationText,
        IntegrityText,
        ContaminationText);
}
