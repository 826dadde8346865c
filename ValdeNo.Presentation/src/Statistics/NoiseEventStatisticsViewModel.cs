/*
 * Wraps a precomputed NoiseEventStatisticsProjection for display. The constructor builds row,
 * hourly, category and heat-map view models once, plus a date-keyed lookup of daily counts. It
 * starts the calendar on the latest day that has data, or on today with nothing selected when
 * there are no daily entries. Most text properties format projection counts with the invariant
 * culture. Calendar state (visible month, selected date, user-adjusted flag) changes only through
 * SelectCalendarDay, ShowCalendarMonth and RestoreCalendarPosition. Each of these rebuilds the
 * cached calendar arrays from the daily lookup and raises PropertyChanged for every property that
 * depends on them.
 */
using System.Collections.Immutable;
using System.Globalization;
using ValdeNo.Application.Classification;
using ValdeNo.Application.Review;
using ValdeNo.Application.Statistics;
using ValdeNo.Core.Monitoring;
using ValdeNo.Presentation.ViewModels;

namespace ValdeNo.Presentation.Statistics;

/// <summary>Read-only presentation model for saved high-noise event statistics.</summary>
public sealed partial class NoiseEventStatisticsViewModel : ObservableObject
{
    /// <summary>
    /// Daytime is hours 6 through 21 inclusive; NighttimeStartHour is exclusive for daytime, so
    /// hour 22 and hours 0–5 count as night.
    /// </summary>
    public const int DaytimeStartHour = 6;
    public const int NighttimeStartHour = 22;

    private readonly ImmutableArray<DailyNoiseEventStatisticsViewModel> _daily;
    private readonly ImmutableArray<HourlyNoiseEventStatisticsViewModel> _hourly;
    private readonly ImmutableArray<MatchingNoiseEventStatisticsViewModel> _matchingEventRows;
    private readonly ImmutableArray<CalendarHeatDayViewModel> _calendarHeatDays;
    private readonly ImmutableArray<NoiseEventCategoryStatisticsViewModel> _categories;
    /// <summary>
    /// Keyed by each daily entry's Date; ToImmutableDictionary throws on duplicate keys, so
    /// projection.Daily must hold at most one entry per date.
    /// </summary>
    private readonly ImmutableDictionary<DateOnly, DailyNoiseEventStatistics> _dailyByDate;
    /// <summary>
    /// Largest single-day event count over all days, not just the visible month; it is the
    /// denominator for heat levels and is 0 when there are no daily entries.
    /// </summary>
    private readonly int _calendarMaximumCount;
    /// <summary>
    /// Cached grid for the visible month; rebuilt whenever _calendarMonth or _selectedCalendarDate
    /// changes, because each cell stores whether it is selected.
    /// </summary>
    private ImmutableArray<StatisticsCalendarDayViewModel> _calendarDays;
    private ImmutableArray<NoiseEventTrendPointViewModel> _visibleMonthNoiseEventTrend;
    private DateOnly _calendarMonth;
    private DateOnly? _selectedCalendarDate;
    /// <summary>
    /// Set by every navigation or selection call, including calls that change nothing, and never
    /// cleared.
    /// </summary>
    private bool _isCalendarPositionUserAdjusted;

    public NoiseEventStatisticsViewModel(
        NoiseEventStatisticsProjection projection,
        NoiseEventFilter? appliedFilter = null)
    {
        Source = projection ?? throw new ArgumentNullException(nameof(projection));
        AppliedDateRangeSummaryText = FormatAppliedDateRange(appliedFilter);
        _daily = projection.Daily
            .Select(static item => new DailyNoiseEventStatisticsViewModel(item))
            .ToImmutableArray();
        // With no hourly entries the maximum is 0 rather than letting Max throw on an empty
        // sequence.
        var hourlyMaximumEventCount = projection.Hourly.IsDefaultOrEmpty
            ? 0
            : projection.Hourly.Max(static item => item.EventCount);
        _hourly = projection.Hourly
            .Select(item => new HourlyNoiseEventStatisticsViewModel(
                item,
                maximumEventCount: hourlyMaximumEventCount))
            .ToImmutableArray();
        // Each matching event is paired with the projection's contamination result looked up by
        // its event id.
        _matchingEventRows = projection.Events
            .Select(item => new MatchingNoiseEventStatisticsViewModel(
                item,
                projection.GetEventContamination(item.Event.Id)))
            .ToImmutableArray();
        _calendarHeatDays = CalendarHeatDayViewModel.Create(projection.Daily);
        _categories = projection.Categories
            .Select(static item => new NoiseEventCategoryStatisticsViewModel(item))
            .ToImmutableArray();
        _dailyByDate = projection.Daily.ToImmutableDictionary(static item => item.Date);
        _calendarMaximumCount = projection.Daily.IsDefaultOrEmpty
            ? 0
            : projection.Daily.Max(static item => item.EventCount);
        // Holds the full latest date, not day 1 of its month; the builders read only Year and
        // Month. ShowCalendarMonth compares against a first-of-month value, so its early return
        // does not match this initial value.
        _calendarMonth = projection.Daily.IsDefaultOrEmpty
            ? DateOnly.FromDateTime(DateTime.Today)
            : projection.Daily.Max(static item => item.Date);
        // Initially the latest date with daily data is selected, so the day panel opens on the
        // most recent recorded day.
        _selectedCalendarDate = projection.Daily.IsDefaultOrEmpty
            ? null
            : projection.Daily.Max(static item => item.Date);
        // Must run after _calendarMonth and _selectedCalendarDate are set, since both builders
        // read them.
        _calendarDays = BuildCalendarDays();
        _visibleMonthNoiseEventTrend = BuildVisibleMonthNoiseEventTrend();
        SelectCalendarDayCommand = new RelayCommand(SelectCalendarDayFromParameter);
        PreviousCalendarMonthCommand = new RelayCommand(ShowPreviousCalendarMonth);
        NextCalendarMonthCommand = new RelayCommand(ShowNextCalendarMonth);
    }

    /// <summary>
    /// Runs the projector and passes the same filter on, so the applied date-range text describes
    /// the filter the projection used.
    /// </summary>
    public static NoiseEventStatisticsViewModel Create(
        IEnumerable<NoiseEvent>? events,
        IEnumerable<EventReviewRevision>? reviewRevisions = null,
        NoiseEventFilter? filter = null,
        IEnumerable<EventClassificationRevision>? classificationRevisions = null,
        IEnumerable<NoiseEventContaminationSnapshot>? contaminationSnapshots = null) =>
        new(NoiseEventStatisticsProjector.Project(
            events,
            reviewRevisions,
            filter,
            classificationRevisions,
            contaminationSnapshots), filter);

    public NoiseEventStatisticsProjection Source { get; }

    public string AppliedDateRangeSummaryText { get; }

    public ImmutableArray<NoiseEventQueryItem> MatchingEvents => Source.Events;
    public ImmutableArray<MatchingNoiseEventStatisticsViewModel> MatchingEventRows => _matchingEventRows;
    public ImmutableArray<CalendarHeatDayViewModel> CalendarHeatDays => _calendarHeatDays;
    public ImmutableArray<StatisticsCalendarDayViewModel> CalendarDays => _calendarDays;
    public DateOnly CalendarMonth => _calendarMonth;
    /// <summary>
    /// Invariant culture keeps the year and month digits fixed regardless of UI culture; the year
    /// and month characters are literal text.
    /// </summary>
    public string CalendarMonthText => _calendarMonth.ToString("yyyy 年 M 月", CultureInfo.InvariantCulture);
    public DateOnly? SelectedCalendarDate => _selectedCalendarDate;
    public bool HasSelectedCalendarDate => _selectedCalendarDate is not null;
    public bool IsCalendarPositionUserAdjusted => _isCalendarPositionUserAdjusted;

    /// <summary>
    /// Returns 0 both when nothing is selected and when the selected date has no daily entry.
    /// </summary>
    public int SelectedDayEventCount =>
        SelectedCalendarDate is { } date && _dailyByDate.TryGetValue(date, out var daily)
            ? daily.EventCount
            : 0;

    public string SelectedDaySummaryText =>
        SelectedCalendarDate is { } date
            ? $"{date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)} · {SelectedDayEventCount.ToString(CultureInfo.InvariantCulture)} 次噪音事件"
            : "选择日历中的一天查看当天噪音情况";

    /// <summary>
    /// Uses interval overlap, so an event crossing midnight is listed on both days. The list is
    /// filtered anew on every read.
    /// </summary>
    public ImmutableArray<MatchingNoiseEventStatisticsViewModel> SelectedDayEventRows =>
        SelectedCalendarDate is { } date
            ? _matchingEventRows.Where(row => row.Source.CalendarInterval.OverlapsDate(date))
                .ToImmutableArray()
            : ImmutableArray<MatchingNoiseEventStatisticsViewModel>.Empty;

    /// <summary>
    /// Re-evaluates SelectedDayEventRows, so each read filters the whole row list again.
    /// </summary>
    public ImmutableArray<NoiseEventId> SelectedDayEventIds =>
        SelectedDayEventRows.Select(static row => row.Source.Event.Id).ToImmutableArray();

    public bool HasSelectedDayEvents => !SelectedDayEventRows.IsDefaultOrEmpty;
    /// <summary>
    /// Distinguishes "a day is selected but has no events" from "no day is selected", which both
    /// leave HasSelectedDayEvents false.
    /// </summary>
    public bool HasNoSelectedDayEvents => HasSelectedCalendarDate && !HasSelectedDayEvents;
    public RelayCommand SelectCalendarDayCommand { get; }
    public RelayCommand PreviousCalendarMonthCommand { get; }
    public RelayCommand NextCalendarMonthCommand { get; }
    public ImmutableArray<NoiseEventCategoryStatisticsViewModel> Categories => _categories;
    public ImmutableArray<DailyNoiseEventStatisticsViewModel> Daily => _daily;
    public ImmutableArray<HourlyNoiseEventStatisticsViewModel> Hourly => _hourly;
    public int EventCount => Source.EventCount;

    /// <summary>
    /// An em dash stands in the display when the projection has no peak value.
    /// </summary>
    public string PeakValueText =>
        Source.PeakDecibelsA is { } peak
            ? peak.ToString("0.#", CultureInfo.InvariantCulture)
            : "—";

    /// <summary>
    /// Chooses the largest unit that reaches 1 and must stay in step with TotalDurationUnitText.
    /// For example 90 minutes gives "1.5", 2.5 minutes gives "2.5", and 45 seconds gives "45".
    /// </summary>
    public string TotalDurationValueText => Source.TotalDuration.TotalHours >= 1
        ? Source.TotalDuration.TotalHours.ToString("0.#", CultureInfo.InvariantCulture)
        : Source.TotalDuration.TotalMinutes >= 1
            ? Source.TotalDuration.TotalMinutes.ToString("0.#", CultureInfo.InvariantCulture)
            : Source.TotalDuration.TotalSeconds.ToString("0", CultureInfo.InvariantCulture);

    public string TotalDurationUnitText => Source.TotalDuration.TotalHours >= 1
        ? "小时"
        : Source.TotalDuration.TotalMinutes >= 1
            ? "分钟"
            : "秒";

    public string CleanAnalysisCountText =>
        $"仅统计未受本机播放影响的 {Source.CleanTrendEventCount.ToString(CultureInfo.InvariantCulture)} 条记录";

    /// <summary>
    /// Reads Contamination.CleanRecordCount, not the CleanTrendEventCount shown in
    /// CleanAnalysisCountText.
    /// </summary>
    public bool HasCleanAnalysisEvents => CleanEventCount > 0;

    public bool HasNoCleanAnalysisEvents => !HasCleanAnalysisEvents;

    /// <summary>
    /// Covers four cases: both bounds, start only, end only, or neither. A null filter falls into
    /// the last case.
    /// </summary>
    private static string FormatAppliedDateRange(NoiseEventFilter? filter)
    {
        var start = filter?.StartDateInclusive;
        var end = filter?.EndDateInclusive;
        return start is { } inclusiveStart && end is { } inclusiveEnd
            ? $"日期 {FormatDate(inclusiveStart)} 至 {FormatDate(inclusiveEnd)}"
            : start is { } lower
                ? $"日期自 {FormatDate(lower)}"
                : end is { } upper
                    ? $"日期至 {FormatDate(upper)}"
                    : "日期不限";
    }

    private static string FormatDate(DateOnly value) =>
        value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    public bool HasSavedHighNoiseEvents => EventCount > 0;

    public bool HasNoSavedHighNoiseEvents => !HasSavedHighNoiseEvents;

    public string EmptyStateText => "还没有已保存的高噪事件。请先在“监测”页设置阈值并开始高噪记录；事件完成并保存后会显示在这里。";

    public int OverallNoiseEventCount => EventCount;

    /// <summary>
    /// Uses the event's CalendarTime hour, so an event at 21:59 is daytime and one at 22:00 is
    /// night.
    /// </summary>
    public int DaytimeNoiseEventCount =>
        Source.Events.Count(static item => IsDaytimeHour(item.CalendarTime.Hour));

    /// <summary>
    /// Night is derived as the remainder, so day and night always add up to the overall count.
    /// </summary>
    public int NighttimeNoiseEventCount =>
        OverallNoiseEventCount - DaytimeNoiseEventCount;

    /// <summary>
    /// Builds a new array on every read, covering all daily entries rather than only the visible
    /// month.
    /// </summary>
    public ImmutableArray<NoiseEventTrendPointViewModel> NoiseEventTrend =>
        _daily
            .Select(static item => new NoiseEventTrendPointViewModel(item))
            .ToImmutableArray();

    public int NoiseEventTrendMaximumCount => _calendarMaximumCount;

    public ImmutableArray<NoiseEventTrendPointViewModel> VisibleMonthNoiseEventTrend => _visibleMonthNoiseEventTrend;

    /// <summary>
    /// The floor of 1 keeps the value positive even when every day of the visible month has zero
    /// events.
    /// </summary>
    public int VisibleMonthNoiseEventTrendMaximumCount =>
        Math.Max(1, _visibleMonthNoiseEventTrend.IsDefaultOrEmpty
            ? 0
            : _visibleMonthNoiseEventTrend.Max(static point => point.EventCount));

    public string TrendDataBasisText =>
        "趋势、总数、昼夜和日历统计全部已保存高噪事件。白天为保存时本地 06:00–21:59，夜间为 22:00–05:59。";

    public MonitoringStatisticsContaminationSnapshot Contamination => Source.Contamination;

    public int CleanEventCount => Contamination.CleanRecordCount;

    public int SystemOutputContaminatedEventCount => Contamination.SystemOutputContaminatedRecordCount;

    public int ExternalOverlapPossibleEventCount => Contamination.ExternalOverlapPossibleRecordCount;

    /// <summary>
    /// In a checked context the sum throws OverflowException instead of wrapping.
    /// </summary>
    public int ContaminatedEventCount =>
        checked(SystemOutputContaminatedEventCount + ExternalOverlapPossibleEventCount);

    public int UnknownContaminationEventCount => Contamination.UnknownRecordCount;

    public string EventCountText =>
        $"已保存高噪事件 {EventCount.ToString(CultureInfo.InvariantCulture)} 条 · 累计 {FormatDuration(Source.TotalDuration)}；其中未受本机播放影响：{Source.CleanTrendEventCount.ToString(CultureInfo.InvariantCulture)} 条 · 累计 {FormatDuration(Source.CleanTrendTotalDuration)}";

    public string PeakText =>
        Source.PeakDecibelsA is { } peak
            ? $"未受本机播放影响的记录：最高保存峰值 {peak.ToString("0.#", CultureInfo.InvariantCulture)} dBA"
            : "当前没有可用于分析的未受本机播放影响记录";

    public string LongestEventText =>
        Source.LongestEvent is { } longest
            ? $"未受本机播放影响的记录：最长 {FormatDuration(longest.Event.Duration)} · {FormatEventId(longest.Event.Id)}"
            : "当前没有可用于分析的未受本机播放影响记录";

    public string ContaminationSummaryText =>
        $"本机播放影响：未受影响 {CleanEventCount.ToString(CultureInfo.InvariantCulture)}；包含本机播放 {SystemOutputContaminatedEventCount.ToString(CultureInfo.InvariantCulture)}；可能与本机播放重叠 {ExternalOverlapPossibleEventCount.ToString(CultureInfo.InvariantCulture)}；无法判断 {UnknownContaminationEventCount.ToString(CultureInfo.InvariantCulture)}。只有“未受影响”的记录用于声音类别、峰值和时长分析。";

    /// <summary>
    /// The Available branch dereferences TotalDurationAboveThreshold with the null-forgiving
    /// operator, relying on the projection setting it whenever availability is Available. Unlisted
    /// enum values fall to the default text.
    /// </summary>
    public string ThresholdDurationText =>
        Source.ThresholdDuration.Availability switch
        {
            NoiseEventThresholdDurationAvailability.Available =>
                $"未受本机播放影响的记录：高于当时阈值的累计时长（按保存曲线估算）：{FormatDuration(Source.ThresholdDuration.TotalDurationAboveThreshold!.Value)} · 覆盖 {Source.ThresholdDuration.CompleteEventCount.ToString(CultureInfo.InvariantCulture)} 条事件",
            NoiseEventThresholdDurationAvailability.NoCandidateEvents =>
                "高于当时阈值的累计时长：不适用（当前没有未受本机播放影响的记录）",
            NoiseEventThresholdDurationAvailability.ThresholdNotProvided =>
                $"高于当时阈值的累计时长：不适用（{Source.ThresholdDuration.ThresholdNotProvidedEventCount.ToString(CultureInfo.InvariantCulture)} 条事件未保存用户阈值；不会用当前设置回填历史）",
            NoiseEventThresholdDurationAvailability.IncompleteCurve =>
                $"高于当时阈值的累计时长：不适用（{Source.ThresholdDuration.IncompleteCurveEventCount.ToString(CultureInfo.InvariantCulture)} 条事件缺少连续完整的可用曲线样本；不会猜测缺失时段）",
            _ => "高于当时阈值的累计时长：不适用（保存样本状态无法判断）",
        };

    public string CategoryNoticeText =>
        "声音类别只统计明确未受本机播放影响的记录，并优先使用最新保存的分类结果。类别是智能估算，不能用于认定声音方向、房间、住户、邻居或责任。";

    public string SnapshotVariationText =>
        Source.SnapshotVariations.HasVariation
            ? $"提示：可分析记录包含 {Source.SnapshotVariations.DeviceSnapshotCount.ToString(CultureInfo.InvariantCulture)} 种收音配置、{Source.SnapshotVariations.EstimationSnapshotCount.ToString(CultureInfo.InvariantCulture)} 种估算方式、{Source.SnapshotVariations.CalibrationSnapshotCount.ToString(CultureInfo.InvariantCulture)} 种校准状态；不同收音条件的结果不宜直接比较。"
            : $"可分析记录的收音配置 {Source.SnapshotVariations.DeviceSnapshotCount.ToString(CultureInfo.InvariantCulture)} 种、估算方式 {Source.SnapshotVariations.EstimationSnapshotCount.ToString(CultureInfo.InvariantCulture)} 种、校准状态 {Source.SnapshotVariations.CalibrationSnapshotCount.ToString(CultureInfo.InvariantCulture)} 种。";

    public string ReviewSummaryText =>
        $"全部记录人工复核：已复核 {Source.ReviewedEventCount.ToString(CultureInfo.InvariantCulture)}，未复核 {Source.UnreviewedEventCount.ToString(CultureInfo.InvariantCulture)}；本户活动 {Source.HomeActivityReviewCount.ToString(CultureInfo.InvariantCulture)}，邻里可能（疑似外部） {Source.PossibleExternalReviewCount.ToString(CultureInfo.InvariantCulture)}，不确定 {Source.UnknownReviewCount.ToString(CultureInfo.InvariantCulture)}，误报 {Source.FalsePositiveReviewCount.ToString(CultureInfo.InvariantCulture)}。";

    public string CalibrationSummaryText =>
        $"全部记录校准：未校准 {Source.UncalibratedEventCount.ToString(CultureInfo.InvariantCulture)}，设备自动校准 {Source.AutomaticallyCalibratedEventCount.ToString(CultureInfo.InvariantCulture)}，参考校准 {Source.ReferenceCalibratedEventCount.ToString(CultureInfo.InvariantCulture)}。";

    public string IntegritySummaryText =>
        $"全部记录完整性：有已知限制 {Source.IntegrityLimitedEventCount.ToString(CultureInfo.InvariantCulture)}，旧记录未提供 {Source.IntegrityNotProvidedEventCount.ToString(CultureInfo.InvariantCulture)}。";

    /// <summary>
    /// Joins the projection's grouping notice and the fixed notices into one block, separated by
    /// Environment.NewLine.
    /// </summary>
    public string StatisticsNoticeText =>
        string.Join(
            Environment.NewLine,
            Source.GroupingNotice,
            "这是用户人工复核标记，不是对声音方向、房间、住户、邻居或责任的事实认定。",
            "统计仅读取保存事件及其最新人工复核和已保存的分类修订；不会回写原始声音类别、证据、设备、校准或触发快照，也不会启动模型。",
            "总数、昼夜、趋势、日历和当天明细包含全部已保存高噪事件；阈值、类别、峰值和最长事件只使用明确未受本机播放影响的记录。",
            "无法确认是否受本机播放影响的旧记录，不会被默认当作纯外部环境声。",
            "生活噪声辅助记录，非专业计量报告。");

    /// <summary>
    /// The flag is set before the equality check, so reselecting the current day still marks the
    /// position as user adjusted. _calendarMonth is not moved, so a date outside the visible month
    /// is selected without being highlighted in CalendarDays. The trend is not rebuilt because it
    /// depends only on the month.
    /// </summary>
    public void SelectCalendarDay(DateOnly date)
    {
        _isCalendarPositionUserAdjusted = true;
        if (_selectedCalendarDate == date) return;
        _selectedCalendarDate = date;
        _calendarDays = BuildCalendarDays();
        OnPropertyChanged(nameof(CalendarDays));
        OnPropertyChanged(nameof(SelectedCalendarDate));
        OnPropertyChanged(nameof(HasSelectedCalendarDate));
        OnPropertyChanged(nameof(SelectedDayEventCount));
        OnPropertyChanged(nameof(SelectedDaySummaryText));
        OnPropertyChanged(nameof(SelectedDayEventRows));
        OnPropertyChanged(nameof(SelectedDayEventIds));
        OnPropertyChanged(nameof(HasSelectedDayEvents));
        OnPropertyChanged(nameof(HasNoSelectedDayEvents));
    }

    public void ShowPreviousCalendarMonth() => ShowCalendarMonth(_calendarMonth.AddMonths(-1));
    public void ShowNextCalendarMonth() => ShowCalendarMonth(_calendarMonth.AddMonths(1));

    /// <summary>
    /// Any day of the target month is normalized to day 1 before comparing, so
    /// ShowCalendarMonth(2024-03-17) and ShowCalendarMonth(2024-03-01) show the same month.
    /// </summary>
    public void ShowCalendarMonth(DateOnly date)
    {
        var visibleMonth = new DateOnly(date.Year, date.Month, 1);
        _isCalendarPositionUserAdjusted = true;
        if (_calendarMonth == visibleMonth) return;
        _calendarMonth = visibleMonth;
        if (_selectedCalendarDate is { } selectedDate)
        {
            // The selection moves with the month and keeps its day number, clamped to the month's
            // length. For example, 2024-01-31 moved to February becomes 2024-02-29.
            var day = Math.Min(selectedDate.Day, DateTime.DaysInMonth(visibleMonth.Year, visibleMonth.Month));
            _selectedCalendarDate = new DateOnly(visibleMonth.Year, visibleMonth.Month, day);
        }
        _calendarDays = BuildCalendarDays();
        _visibleMonthNoiseEventTrend = BuildVisibleMonthNoiseEventTrend();
        OnPropertyChanged(nameof(CalendarMonth));
        OnPropertyChanged(nameof(CalendarMonthText));
        OnPropertyChanged(nameof(CalendarDays));
        OnPropertyChanged(nameof(SelectedCalendarDate));
        OnPropertyChanged(nameof(HasSelectedCalendarDate));
        OnPropertyChanged(nameof(SelectedDayEventCount));
        OnPropertyChanged(nameof(SelectedDaySummaryText));
        OnPropertyChanged(nameof(SelectedDayEventRows));
        OnPropertyChanged(nameof(SelectedDayEventIds));
        OnPropertyChanged(nameof(HasSelectedDayEvents));
        OnPropertyChanged(nameof(HasNoSelectedDayEvents));
        OnPropertyChanged(nameof(VisibleMonthNoiseEventTrend));
        OnPropertyChanged(nameof(VisibleMonthNoiseEventTrendMaximumCount));
    }

    /// <summary>
    /// Unlike ShowCalendarMonth, this has no early return and no clamping. The selected date is
    /// stored as given even when it lies outside the restored month, and every dependent
    /// notification is raised.
    /// </summary>
    public void RestoreCalendarPosition(DateOnly visibleMonth, DateOnly? selectedDate)
    {
        var normalizedMonth = new DateOnly(visibleMonth.Year, visibleMonth.Month, 1);
        _calendarMonth = normalizedMonth;
        _selectedCalendarDate = selectedDate;
        _isCalendarPositionUserAdjusted = true;
        _calendarDays = BuildCalendarDays();
        _visibleMonthNoiseEventTrend = BuildVisibleMonthNoiseEventTrend();
        OnPropertyChanged(nameof(CalendarMonth));
        OnPropertyChanged(nameof(CalendarMonthText));
        OnPropertyChanged(nameof(CalendarDays));
        OnPropertyChanged(nameof(SelectedCalendarDate));
        OnPropertyChanged(nameof(HasSelectedCalendarDate));
        OnPropertyChanged(nameof(SelectedDayEventCount));
        OnPropertyChanged(nameof(SelectedDaySummaryText));
        OnPropertyChanged(nameof(SelectedDayEventRows));
        OnPropertyChanged(nameof(SelectedDayEventIds));
        OnPropertyChanged(nameof(HasSelectedDayEvents));
        OnPropertyChanged(nameof(HasNoSelectedDayEvents));
        OnPropertyChanged(nameof(VisibleMonthNoiseEventTrend));
        OnPropertyChanged(nameof(VisibleMonthNoiseEventTrendMaximumCount));
    }

    /// <summary>
    /// Accepts a calendar cell, a heat-map day with a non-null Date, a DateOnly or a DateTime (its
    /// time part is dropped). Any other parameter, including null, is ignored.
    /// </summary>
    private void SelectCalendarDayFromParameter(object? parameter)
    {
        switch (parameter)
        {
            case StatisticsCalendarDayViewModel { Date: DateOnly date }:
                SelectCalendarDay(date);
                break;
            case CalendarHeatDayViewModel { Date: { } date }:
                SelectCalendarDay(date);
                break;
            case DateOnly date:
                SelectCalendarDay(date);
                break;
            case DateTime value:
                SelectCalendarDay(DateOnly.FromDateTime(value));
                break;
        }
    }

    /// <summary>
    /// Lays out a Monday-first grid padded with empty cells to whole weeks.
    /// </summary>
    private ImmutableArray<StatisticsCalendarDayViewModel> BuildCalendarDays()
    {
        var firstDay = new DateOnly(_calendarMonth.Year, _calendarMonth.Month, 1);
        // DayOfWeek numbers Sunday as 0, so shifting by 6 modulo 7 makes Monday 0 and Sunday 6.
        var leadingEmptyCount = ((int)firstDay.DayOfWeek + 6) % 7;
        var daysInMonth = DateTime.DaysInMonth(_calendarMonth.Year, _calendarMonth.Month);
        // Rounds up to a multiple of 7. A 31-day month starting on Sunday needs 6 + 31 = 37 cells,
        // which gives (37 + 6) / 7 = 6 weeks, or 42 slots.
        var totalSlots = ((leadingEmptyCount + daysInMonth + 6) / 7) * 7;
        var builder = ImmutableArray.CreateBuilder<StatisticsCalendarDayViewModel>(totalSlots);

        for (var index = 0; index < totalSlots; index++)
        {
            var day = index - leadingEmptyCount + 1;
            // Slots before day 1 and after the month's last day become empty cells.
            if (day is < 1 or > 31 || day > daysInMonth)
            {
                builder.Add(StatisticsCalendarDayViewModel.Empty);
                continue;
            }

            var date = new DateOnly(_calendarMonth.Year, _calendarMonth.Month, day);
            // A date without a daily entry leaves daily null, which counts as 0 events.
            _dailyByDate.TryGetValue(date, out var daily);
            var count = daily?.EventCount ?? 0;
            builder.Add(new StatisticsCalendarDayViewModel(
                date,
                count,
                CalculateHeatLevel(count, _calendarMaximumCount),
                _selectedCalendarDate == date));
        }

        return builder.ToImmutable();
    }

    /// <summary>
    /// Emits one point for every day of the visible month, with 0 for days that have no daily
    /// entry, so the chart has no gaps.
    /// </summary>
    private ImmutableArray<NoiseEventTrendPointViewModel> BuildVisibleMonthNoiseEventTrend()
    {
        var daysInMonth = DateTime.DaysInMonth(_calendarMonth.Year, _calendarMonth.Month);
        var builder = ImmutableArray.CreateBuilder<NoiseEventTrendPointViewModel>(daysInMonth);
        for (var day = 1; day <= daysInMonth; day++)
        {
            var date = new DateOnly(_calendarMonth.Year, _calendarMonth.Month, day);
            var count = _dailyByDate.TryGetValue(date, out var daily) ? daily.EventCount : 0;
            builder.Add(new NoiseEventTrendPointViewModel(date, count));
        }

        return builder.ToImmutable();
    }

    private static bool IsDaytimeHour(int hour) =>
        hour >= DaytimeStartHour && hour < NighttimeStartHour;

    /// <summary>
    /// Maps a day's count onto levels 0–4 relative to the busiest day. Zero counts get 0. When the
    /// maximum is 1 every non-zero day gets 4. Otherwise the level is 1 + round(3 × count / max),
    /// rounding halves away from zero, then clamped. With max 10: count 1 gives 0.3, rounding to 0
    /// and level 1; count 5 gives 1.5, rounding to 2 and level 3; count 10 gives level 4.
    /// </summary>
    private static int CalculateHeatLevel(int count, int maximumCount)
    {
        if (count <= 0 || maximumCount <= 0)
        {
            return 0;
        }

        return maximumCount == 1
            ? 4
            : Math.Clamp(1 + (int)Math.Round(3d * count / maximumCount, MidpointRounding.AwayFromZero), 1, 4);
    }

    /// <summary>
    /// From one hour up, the whole-hours total is used, so hours are not capped at 24. For example
    /// 26h 5m 3s gives "26:05:03", while 5m 3s gives "5:03".
    /// </summary>
    private static string FormatDuration(TimeSpan value) =>
        value.TotalHours >= 1
            ? ((long)value.TotalHours).ToString(CultureInfo.InvariantCulture) + ":" + value.ToString(@"mm\:ss", CultureInfo.InvariantCulture)
            : value.ToString(@"m\:ss", CultureInfo.InvariantCulture);

    /// <summary>
    /// Formats Value with the "N" format, keeps its first eight characters and upper-cases them as
    /// a short label.
    /// </summary>
    private static string FormatEventId(NoiseEventId eventId) =>
        eventId.Value.ToString("N", CultureInfo.InvariantCulture)[..8].ToUpperInvariant();
}
