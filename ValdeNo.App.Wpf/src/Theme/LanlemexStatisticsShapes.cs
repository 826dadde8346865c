/*
 * Draws a bar chart with one bar for each day's count and prepares hour-by-weekday counts for a
 * heat map. LanlemexDayBars renders itself in OnRender from its Days list and brush properties,
 * and every property is registered with AffectsRender, so changing any of them redraws the chart.
 * The chart keeps a 24-unit band at the bottom for date or weekday labels.
 * LanlemexStatisticsShapes holds two pure helpers: one fills a 168-cell grid of counts, and the
 * other maps a count to a level from 0 to 4.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Media;

namespace ValdeNo.App.Wpf.Theme;

public sealed record LanlemexDayBar(DateOnly Date, int Count);

public sealed class LanlemexDayBars : FrameworkElement
{
    public static readonly DependencyProperty DaysProperty =
        DependencyProperty.Register(
            nameof(Days),
            typeof(IReadOnlyList<LanlemexDayBar>),
            typeof(LanlemexDayBars),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty BarBrushProperty =
        DependencyProperty.Register(
            nameof(BarBrush),
            typeof(Brush),
            typeof(LanlemexDayBars),
            new FrameworkPropertyMetadata(Brushes.LightGreen, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty LatestBarBrushProperty =
        DependencyProperty.Register(
            nameof(LatestBarBrush),
            typeof(Brush),
            typeof(LanlemexDayBars),
            new FrameworkPropertyMetadata(Brushes.DarkGreen, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty EmptyBarBrushProperty =
        DependencyProperty.Register(
            nameof(EmptyBarBrush),
            typeof(Brush),
            typeof(LanlemexDayBars),
            new FrameworkPropertyMetadata(Brushes.WhiteSmoke, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty LabelBrushProperty =
        DependencyProperty.Register(
            nameof(LabelBrush),
            typeof(Brush),
            typeof(LanlemexDayBars),
            new FrameworkPropertyMetadata(Brushes.Gray, FrameworkPropertyMetadataOptions.AffectsRender));

    public IReadOnlyList<LanlemexDayBar> Days
    {
        get => (IReadOnlyList<LanlemexDayBar>)GetValue(DaysProperty);
        set => SetValue(DaysProperty, value);
    }

    public Brush BarBrush
    {
        get => (Brush)GetValue(BarBrushProperty);
        set => SetValue(BarBrushProperty, value);
    }

    public Brush LatestBarBrush
    {
        get => (Brush)GetValue(LatestBarBrushProperty);
        set => SetValue(LatestBarBrushProperty, value);
    }

    public Brush EmptyBarBrush
    {
        get => (Brush)GetValue(EmptyBarBrushProperty);
        set => SetValue(EmptyBarBrushProperty, value);
    }

    public Brush LabelBrush
    {
        get => (Brush)GetValue(LabelBrushProperty);
        set => SetValue(LabelBrushProperty, value);
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        var width = ActualWidth;
        var height = ActualHeight;
        // A null Days list is treated as empty, so the method returns before drawing anything.
        var days = Days ?? Array.Empty<LanlemexDayBar>();
        const double labelHeight = 24;
        const double minimumBarHeight = 4;

        // The height must be greater than the label band, which leaves a plot area with a positive
        // height.
        if (width <= 0 || height <= labelHeight || days.Count == 0)
        {
            return;
        }

        var pixelsPerDip = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        var count = days.Count;
        // The gap gets smaller as the number of bars grows: 14 for up to 8 bars, 6 for up to 14,
        // and 3 above that.
        var gap = count <= 8 ? 14.0 : count <= 14 ? 6.0 : 3.0;
        // Bars fill the width from the left edge and are clamped to between 2 and 28 wide.
        // Example: 7 bars in 300 gives (300 - 84) / 7 = 30.9, which is clamped to 28, so the last
        // bar starts at 252 and 20 units stay empty on the right.
        var barWidth = Math.Clamp((width - gap * (count - 1)) / count, 2.0, 28.0);
        var plotHeight = height - labelHeight;
        var maximum = days.Max(day => day.Count);
        var typeface = new Typeface(
            new FontFamily("Microsoft YaHei UI"),
            FontStyles.Normal,
            FontWeights.Normal,
            FontStretches.Normal);
        // Limiting the radius to half the bar width stops the rounded corners of narrow bars from
        // overlapping.
        var radius = Math.Min(4, barWidth / 2);
        for (var index = 0; index < count; index++)
        {
            var day = days[index];
            var x = index * (barWidth + gap);
            // Heights scale linearly to the largest count, with a floor of 4, so zero and very
            // small counts stay visible. Example: a count of 3 against a maximum of 6 with a plot
            // height of 100 gives 50.
            var barHeight = maximum == 0
                ? minimumBarHeight
                : Math.Max(minimumBarHeight, plotHeight * day.Count / maximum);
            // Zero counts take EmptyBarBrush before the last-bar check, so an empty final day does
            // not use LatestBarBrush.
            var brush = day.Count == 0
                ? EmptyBarBrush
                : index == count - 1
                    ? LatestBarBrush
                    : BarBrush;
            drawingContext.DrawRoundedRectangle(
                brush,
                null,
                new Rect(x, plotHeight - barHeight, barWidth, barHeight),
                radius,
                radius);

            // With 8 or fewer bars, every bar gets a weekday label. With more bars, only the first
            // and last get an invariant-culture month/day label.
            var label = count <= 8
                ? WeekdayText(day.Date.DayOfWeek)
                : index == 0 || index == count - 1 ? day.Date.ToString("M/d", CultureInfo.InvariantCulture) : null;
            if (label is null)
            {
                continue;
            }

            var formatted = new FormattedText(
                label,
                CultureInfo.CurrentUICulture,
                FlowDirection.LeftToRight,
                typeface,
                12,
                LabelBrush,
                pixelsPerDip);
            // Weekday labels are centred under their bar. The first date label is left-aligned to
            // its bar and the last is right-aligned to its bar.
            var labelX = count <= 8
                ? x + (barWidth - formatted.Width) / 2
                : index == 0 ? x : x + barWidth - formatted.Width;
            // The clamp keeps each label inside the control, and the label sits 6 units below the
            // plot inside the label band.
            drawingContext.DrawText(formatted, new Point(Math.Clamp(labelX, 0, Math.Max(0, width - formatted.Width)), plotHeight + 6));
        }
    }

    /// <summary>
    /// Monday through Saturday each map to their own label, and Sunday falls through to the default
    /// arm.
    /// </summary>
    private static string WeekdayText(DayOfWeek day) => day switch
    {
        DayOfWeek.Monday => "一",
        DayOfWeek.Tuesday => "二",
        DayOfWeek.Wednesday => "三",
        DayOfWeek.Thursday => "四",
        DayOfWeek.Friday => "五",
        DayOfWeek.Saturday => "六",
        _ => "日"
    };
}

public static class LanlemexStatisticsShapes
{
    /// <summary>
    /// Returns counts indexed by weekday * 24 + hour, with Monday as 0. Each time uses its own
    /// offset's clock and is not converted. Example: Tuesday 13:00 lands in cell 1 * 24 + 13 = 37.
    /// </summary>
    public static int[] CountByWeekdayAndHour(IEnumerable<DateTimeOffset> localTimes)
    {
        var values = new int[24 * 7];
        foreach (var time in localTimes)
        {
            // DayOfWeek numbers Sunday as 0, so adding 6 and taking modulo 7 moves Sunday to 6 and
            // Monday to 0.
            var weekday = ((int)time.DayOfWeek + 6) % 7;
            values[weekday * 24 + time.Hour]++;
        }

        return values;
    }

    /// <summary>
    /// A zero or negative count or maximum gives level 0, which also guards the division below.
    /// </summary>
    public static int HeatLevel(int count, int maximum)
    {
        if (count <= 0 || maximum <= 0)
        {
            return 0;
        }

        // The count is split into quarters of the maximum, rounding up. Example: 3 of 10 gives
        // ceil(1.2) = 2. The clamp keeps any count above the maximum at 4.
        return Math.Clamp((int)Math.Ceiling(4.0 * count / maximum), 1, 4);
    }
}
