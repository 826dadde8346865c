/*
 * Draws a line-and-area chart of per-point counts from a trend view model, with a rounded vertical
 * scale, thinned and optionally staggered horizontal labels, and a highlighted active point. Each
 * render, hit test and automation query takes a fresh snapshot of the trend and recomputes the
 * same layout from it. The hover index (from mouse movement) and the keyboard index (from arrow
 * keys while focused) are kept in two fields that rendering reads; the hover index wins when both
 * are set. Changing the keyboard index redraws the chart and raises automation name and
 * live-region events, so screen readers announce the selected point.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Input;
using System.Windows.Media;
using ValdeNo.Presentation.Statistics;

namespace ValdeNo.App.Wpf.Statistics;

public sealed class StatisticsRangeTrendChart : FrameworkElement
{
    /// <summary>
    /// Number of equal vertical intervals; the scale gets this many plus one tick labels and
    /// horizontal grid lines.
    /// </summary>
    private const int HorizontalGridIntervalCount = 4;
    private const double DefaultDesiredWidth = 640;
    private const double DefaultDesiredHeight = 220;
    /// <summary>
    /// The margins below are in device-independent units and set the plot rectangle inside the
    /// control; the left margin grows past this minimum to fit the widest tick label.
    /// </summary>
    private const double MinimumPlotLeft = 42;
    private const double PlotTop = 26;
    private const double PlotRight = 14;
    private const double PlotBottom = 32;
    /// <summary>
    /// Bottom margin used instead of PlotBottom when seven-day labels are staggered onto two rows,
    /// leaving room for the lower row.
    /// </summary>
    private const double StaggeredPlotBottom = 48;
    private const double AxisFontSize = 11;
    /// <summary>
    /// Minimum free space required between adjacent seven-day labels; with less, the labels are
    /// staggered.
    /// </summary>
    private const double AxisLabelMinimumGap = 20;
    private const double AxisLabelStaggerOffset = 16;
    private const double MarkerRadius = 2.5;
    private const double HoverMarkerRadius = 5;
    private const double ActivePointLabelGap = 9;
    /// <summary>
    /// A pointer within this distance of a marker's centre counts as hovering that point.
    /// </summary>
    private const double HoverHitRadius = 14;
    private static readonly Typeface AxisTypeface = new(
        SystemFonts.MessageFontFamily,
        SystemFonts.MessageFontStyle,
        SystemFonts.MessageFontWeight,
        FontStretches.Normal);

    /// <summary>
    /// Shared by every instance as the default area fill; freezing makes the brush read-only.
    /// </summary>
    private static readonly Brush DefaultAreaBrush = CreateFrozenBrush(Color.FromArgb(46, 47, 124, 133));

    public static readonly DependencyProperty TrendProperty =
        DependencyProperty.Register(
            nameof(Trend),
            typeof(MonitoredHighNoiseAdaptiveTrendViewModel),
            typeof(StatisticsRangeTrendChart),
            new FrameworkPropertyMetadata(default(MonitoredHighNoiseAdaptiveTrendViewModel), OnTrendChanged));

    public static readonly DependencyProperty LineBrushProperty =
        DependencyProperty.Register(
            nameof(LineBrush),
            typeof(Brush),
            typeof(StatisticsRangeTrendChart),
            new FrameworkPropertyMetadata(Brushes.Teal, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty AreaBrushProperty =
        DependencyProperty.Register(
            nameof(AreaBrush),
            typeof(Brush),
            typeof(StatisticsRangeTrendChart),
            new FrameworkPropertyMetadata(DefaultAreaBrush, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty GridLineBrushProperty =
        DependencyProperty.Register(
            nameof(GridLineBrush),
            typeof(Brush),
            typeof(StatisticsRangeTrendChart),
            new FrameworkPropertyMetadata(Brushes.Gainsboro, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty AxisBrushProperty =
        DependencyProperty.Register(
            nameof(AxisBrush),
            typeof(Brush),
            typeof(StatisticsRangeTrendChart),
            new FrameworkPropertyMetadata(Brushes.DimGray, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty HoverGuideBrushProperty =
        DependencyProperty.Register(
            nameof(HoverGuideBrush),
            typeof(Brush),
            typeof(StatisticsRangeTrendChart),
            new FrameworkPropertyMetadata(Brushes.DarkGray, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty PointLabelBackgroundBrushProperty =
        DependencyProperty.Register(
            nameof(PointLabelBackgroundBrush),
            typeof(Brush),
            typeof(StatisticsRangeTrendChart),
            new FrameworkPropertyMetadata(SystemColors.WindowBrush, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty FocusBorderBrushProperty =
        DependencyProperty.Register(
            nameof(FocusBorderBrush),
            typeof(Brush),
            typeof(StatisticsRangeTrendChart),
            new FrameworkPropertyMetadata(SystemColors.HighlightBrush, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// The validation callback rejects zero, negative, NaN and infinite thicknesses, so SetValue
    /// with such a value throws instead of storing it.
    /// </summary>
    public static readonly DependencyProperty LineThicknessProperty =
        DependencyProperty.Register(
            nameof(LineThickness),
            typeof(double),
            typeof(StatisticsRangeTrendChart),
            new FrameworkPropertyMetadata(2.0, FrameworkPropertyMetadataOptions.AffectsRender),
            IsPositiveFiniteDouble);

    /// <summary>
    /// The trend instance currently subscribed to, kept so the handler can be removed from it when
    /// Trend changes.
    /// </summary>
    private INotifyPropertyChanged? _observableTrend;
    /// <summary>
    /// Index of the point under the mouse, or -1 when none; OnMouseMove sets it and
    /// ClearHoverSelection resets it.
    /// </summary>
    private int _hoveredPointIndex = -1;
    /// <summary>
    /// Index of the keyboard-selected point, or -1 when none; it changes only through
    /// SetKeyboardPointIndex so automation events stay in step.
    /// </summary>
    private int _keyboardPointIndex = -1;

    public StatisticsRangeTrendChart()
    {
        // Focusable is required for the chart to receive keyboard focus and the arrow-key
        // navigation in OnKeyDown.
        Focusable = true;
        SnapsToDevicePixels = true;
    }

    public MonitoredHighNoiseAdaptiveTrendViewModel? Trend
    {
        get => (MonitoredHighNoiseAdaptiveTrendViewModel?)GetValue(TrendProperty);
        set => SetValue(TrendProperty, value);
    }

    public Brush LineBrush
    {
        get => (Brush)GetValue(LineBrushProperty);
        set => SetValue(LineBrushProperty, value);
    }

    public Brush AreaBrush
    {
        get => (Brush)GetValue(AreaBrushProperty);
        set => SetValue(AreaBrushProperty, value);
    }

    public Brush GridLineBrush
    {
        get => (Brush)GetValue(GridLineBrushProperty);
        set => SetValue(GridLineBrushProperty, value);
    }

    public Brush AxisBrush
    {
        get => (Brush)GetValue(AxisBrushProperty);
        set => SetValue(AxisBrushProperty, value);
    }

    public Brush HoverGuideBrush
    {
        get => (Brush)GetValue(HoverGuideBrushProperty);
        set => SetValue(HoverGuideBrushProperty, value);
    }

    public Brush PointLabelBackgroundBrush
    {
        get => (Brush)GetValue(PointLabelBackgroundBrushProperty);
        set => SetValue(PointLabelBackgroundBrushProperty, value);
    }

    public Brush FocusBorderBrush
    {
        get => (Brush)GetValue(FocusBorderBrushProperty);
        set => SetValue(FocusBorderBrushProperty, value);
    }

    public double LineThickness
    {
        get => (double)GetValue(LineThicknessProperty);
        set => SetValue(LineThicknessProperty, value);
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        // Asks for the default size, shrunk to what is available; an infinite size (for example
        // inside a ScrollViewer) gets the default. Example: available 500 by infinity yields 500
        // by 220.
        var width = double.IsInfinity(availableSize.Width)
            ? DefaultDesiredWidth
            : Math.Min(DefaultDesiredWidth, availableSize.Width);
        var height = double.IsInfinity(availableSize.Height)
            ? DefaultDesiredHeight
            : Math.Min(DefaultDesiredHeight, availableSize.Height);

        return new Size(Math.Max(0, width), Math.Max(0, height));
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        base.OnRender(drawingContext);

        // The layout steps below must match TryGetPointIndexAt exactly, otherwise hover hit tests
        // would target markers at different positions than the drawn ones.
        var snapshot = CaptureSnapshot();
        var pixelsPerDip = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        var maximumCount = GetMaximumCount(snapshot);
        var scaleMaximumCount = GetScaleMaximumCount(maximumCount);
        var plotLeft = GetPlotLeft(scaleMaximumCount, pixelsPerDip);
        var plotWidth = Math.Max(0, ActualWidth - plotLeft - PlotRight);
        var staggerSevenDayLabels = ShouldStaggerSevenDayLabels(snapshot, plotWidth, pixelsPerDip);
        var plotBounds = GetPlotBounds(plotLeft, staggerSevenDayLabels);
        // Nothing is drawn, not even the axis caption, when the control is too small for a plot
        // area of at least 1 by 1.
        if (plotBounds.Width < 1 || plotBounds.Height < 1)
        {
            return;
        }

        // Falls back to DimGray when AxisBrush has been set to null.
        var axisBrush = AxisBrush ?? Brushes.DimGray;
        var labelIndices = GetLabelIndices(snapshot.Mode, snapshot.Points.Count);

        // Drawing order sets stacking: grid under the series, axis labels after it, then the
        // active marker, its count label and the focus border on top.
        DrawAxisSemanticLabel(drawingContext, pixelsPerDip, axisBrush);
        DrawGrid(drawingContext, plotBounds, maximumCount, scaleMaximumCount, labelIndices, snapshot.Points.Count, pixelsPerDip, axisBrush);

        // With every count zero there is no series; the grid and a lone "0" tick are still drawn.
        if (maximumCount > 0 && snapshot.Points.Count > 0)
        {
            DrawSeries(drawingContext, plotBounds, scaleMaximumCount, snapshot.Points, LineBrush, AreaBrush);
        }

        DrawAxisLabels(drawingContext, plotBounds, snapshot.Points, labelIndices, pixelsPerDip, axisBrush, staggerSevenDayLabels);
        DrawActivePoint(drawingContext, plotBounds, snapshot, scaleMaximumCount);
        DrawActivePointCountLabel(drawingContext, plotBounds, snapshot, scaleMaximumCount, pixelsPerDip, axisBrush);
        DrawKeyboardFocus(drawingContext);
    }

    protected override AutomationPeer OnCreateAutomationPeer()
    {
        return new StatisticsRangeTrendChartAutomationPeer(this);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);

        var snapshot = CaptureSnapshot();
        // Moving off every marker clears the hover; moving onto a different marker redraws only
        // when the index actually changes.
        if (!TryGetPointIndexAt(e.GetPosition(this), snapshot, out var pointIndex))
        {
            ClearHoverSelection();
            return;
        }

        if (pointIndex != _hoveredPointIndex)
        {
            _hoveredPointIndex = pointIndex;
            InvalidateVisual();
        }
    }

    protected override void OnMouseLeave(MouseEventArgs e)
    {
        base.OnMouseLeave(e);
        ClearHoverSelection();
    }

    protected override void OnMouseDown(MouseButtonEventArgs e)
    {
        // Focusing before the base handler means a click gives keyboard focus, which in turn
        // selects the first point through OnGotKeyboardFocus.
        Focus();
        base.OnMouseDown(e);
    }

    protected override void OnGotKeyboardFocus(KeyboardFocusChangedEventArgs e)
    {
        base.OnGotKeyboardFocus(e);

        var snapshot = CaptureSnapshot();
        // On first focus with data the first point is selected; otherwise the index is kept and
        // only a redraw is needed to show the focus border.
        if (snapshot.Points.Count > 0 && _keyboardPointIndex < 0)
        {
            SetKeyboardPointIndex(0, snapshot);
        }
        else
        {
            InvalidateVisual();
        }
    }

    protected override void OnLostKeyboardFocus(KeyboardFocusChangedEventArgs e)
    {
        base.OnLostKeyboardFocus(e);
        // Losing focus clears the keyboard selection, which also raises the automation name
        // change.
        SetKeyboardPointIndex(-1, CaptureSnapshot());
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        var snapshot = CaptureSnapshot();
        if (snapshot.Points.Count == 0)
        {
            base.OnKeyDown(e);
            return;
        }

        // Clamping turns -1 (no selection) into 0, so the first Right press from no selection
        // lands on index 1.
        var currentIndex = Math.Clamp(_keyboardPointIndex, 0, snapshot.Points.Count - 1);
        // Left/Up and Right/Down step one point and stop at the ends; Home and End jump to the
        // first and last point; any other key maps to -1.
        var targetIndex = e.Key switch
        {
            Key.Left or Key.Up => Math.Max(0, currentIndex - 1),
            Key.Right or Key.Down => Math.Min(snapshot.Points.Count - 1, currentIndex + 1),
            Key.Home => 0,
            Key.End => snapshot.Points.Count - 1,
            _ => -1
        };

        // Unmapped keys go to the base handler unhandled, so they keep routing to parent elements.
        if (targetIndex < 0)
        {
            base.OnKeyDown(e);
            return;
        }

        // Marking the event handled stops the arrow keys from also moving focus or scrolling a
        // parent.
        e.Handled = true;
        SetKeyboardPointIndex(targetIndex, snapshot);
    }

    private static SolidColorBrush CreateFrozenBrush(Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }

    private static bool IsPositiveFiniteDouble(object? value)
    {
        // Accepts only a boxed double that is finite and strictly greater than zero.
        return value is double number && double.IsFinite(number) && number > 0;
    }

    private static void OnTrendChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs e)
    {
        // Switching trends moves the PropertyChanged subscription to the new instance, drops any
        // hover, re-clamps or clears the keyboard index against the new points, and redraws.
        var chart = (StatisticsRangeTrendChart)dependencyObject;
        // A new value that does not implement INotifyPropertyChanged leaves the chart
        // unsubscribed, so its later changes only appear on the next redraw.
        chart.SetObservableTrend(e.NewValue as INotifyPropertyChanged);
        chart.ClearHoverSelection();
        chart.ResetKeyboardPointSelection();
        chart.InvalidateMeasure();
        chart.InvalidateVisual();
    }

    private void SetObservableTrend(INotifyPropertyChanged? observableTrend)
    {
        // The old handler is removed before the new one is added, so the chart never listens to
        // two trends at once.
        if (_observableTrend is not null)
        {
            _observableTrend.PropertyChanged -= Trend_OnPropertyChanged;
        }

        _observableTrend = observableTrend;
        if (_observableTrend is not null)
        {
            _observableTrend.PropertyChanged += Trend_OnPropertyChanged;
        }
    }

    private void Trend_OnPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Any property change, whatever its name, resets hover, re-clamps the keyboard index to
        // the possibly changed point count, and redraws.
        ClearHoverSelection();
        ResetKeyboardPointSelection();
        InvalidateVisual();
    }

    private RenderSnapshot CaptureSnapshot()
    {
        var trend = Trend;
        if (trend is null)
        {
            return RenderSnapshot.Empty;
        }

        // Counts are clamped to zero or more here, so every later step (scale, Y position, count
        // label) only ever sees non-negative counts.
        var points = trend.Points.Select(point => new RenderPoint(
            point.AxisLabelText,
            Math.Max(0, point.Count),
            point.SummaryText)).ToArray();
        return new RenderSnapshot(trend.Mode, trend.TitleText, points);
    }

    /// <summary>
    /// The plot rectangle is the control minus the margins, with width and height floored at zero;
    /// the bottom margin depends on whether seven-day labels are staggered.
    /// </summary>
    private Rect GetPlotBounds(double plotLeft, bool staggerSevenDayLabels)
    {
        return new Rect(
            plotLeft,
            PlotTop,
            Math.Max(0, ActualWidth - plotLeft - PlotRight),
            Math.Max(0, ActualHeight - PlotTop - (staggerSevenDayLabels ? StaggeredPlotBottom : PlotBottom)));
    }

    private static int GetMaximumCount(RenderSnapshot snapshot)
    {
        // Starts at zero, so an empty snapshot yields 0.
        var maximum = 0;
        foreach (var point in snapshot.Points)
        {
            maximum = Math.Max(maximum, point.Count);
        }

        return maximum;
    }

    private static int GetScaleMaximumCount(int maximumCount)
    {
        // Zero or no data still returns 1, so GetY never divides by zero.
        if (maximumCount <= 0)
        {
            return 1;
        }

        // Rounds the largest count up to four equal "nice" steps. Example: 37 gives roughStep
        // 9.25, magnitude 1, normalized 9.25 which becomes 10, step 10 and scale 40 (ticks 40, 30,
        // 20, 10, 0).
        var roughStep = maximumCount / (double)HorizontalGridIntervalCount;
        // For small counts the magnitude is fractional. Example: 3 gives roughStep 0.75, magnitude
        // 0.1, normalized 7.5 which becomes 8; 0.8 is then rounded up to a whole step of 1, so the
        // scale is 4.
        var magnitude = Math.Pow(10, Math.Floor(Math.Log10(roughStep)));
        var normalized = roughStep / magnitude;
        var niceNormalized = normalized <= 1
            ? 1
            : normalized <= 1.5
                ? 1.5
                : normalized <= 2
                    ? 2
                    : normalized <= 2.5
                        ? 2.5
                        : normalized <= 3
                            ? 3
                            : normalized <= 4
                                ? 4
                                : normalized <= 5
                                    ? 5
                                    : normalized <= 6
                                        ? 6
                                        : normalized <= 8
                                            ? 8
                                            : 10;
        // Steps are whole counts of at least 1, so tick labels are always integers.
        var roundedUpStep = Math.Ceiling(niceNormalized * magnitude);
        var step = Math.Max(1, (int)roundedUpStep);
        // The product is computed as long so that a step near int.MaxValue/4 cannot overflow; such
        // scales are capped at int.MaxValue.
        var niceMaximum = step * (long)HorizontalGridIntervalCount;

        // The scale is never smaller than the largest count, so no marker sits above the plot top.
        return niceMaximum > int.MaxValue
            ? int.MaxValue
            : Math.Max(maximumCount, (int)niceMaximum);
    }

    private static double GetPlotLeft(int scaleMaximumCount, double pixelsPerDip)
    {
        // Measures all five tick labels with the real typeface; the brush passed only satisfies
        // FormattedText and does not affect width.
        var widestLabelWidth = 0.0;
        for (var gridIndex = 0; gridIndex <= HorizontalGridIntervalCount; gridIndex++)
        {
            var tickValue = GetTickValue(scaleMaximumCount, gridIndex);
            var text = CreateAxisText(tickValue.ToString(CultureInfo.InvariantCulture), pixelsPerDip, Brushes.Black);
            widestLabelWidth = Math.Max(widestLabelWidth, text.WidthIncludingTrailingWhitespace);
        }

        // The 14 extra units cover the 7-unit gap DrawGrid leaves between a right-aligned tick
        // label and the plot edge, plus spare room.
        return Math.Max(MinimumPlotLeft, widestLabelWidth + 14);
    }

    private static int GetTickValue(int scaleMaximumCount, int gridIndex)
    {
        // Index 0 is the top line with the full scale and the last index is the bottom line with
        // zero. Example: scale 40 and index 1 give 40 * 3 / 4 = 30.
        return (int)Math.Round(
            scaleMaximumCount * (HorizontalGridIntervalCount - gridIndex) / (double)HorizontalGridIntervalCount,
            MidpointRounding.AwayFromZero);
    }

    private static bool ShouldStaggerSevenDayLabels(RenderSnapshot snapshot, double plotWidth, double pixelsPerDip)
    {
        // Only the seven-day mode is ever staggered, and it needs at least two points to have a
        // spacing between labels.
        if (snapshot.Mode != MonitoredHighNoiseTrendMode.SevenDayDayNight ||
            snapshot.Points.Count < 2 ||
            plotWidth <= 0)
        {
            return false;
        }

        // The widest label over all points is compared, not only the labelled ones, since this
        // mode labels every point.
        var widestLabelWidth = snapshot.Points
            .Select(point => CreateAxisText(point.AxisLabelText, pixelsPerDip, Brushes.Black).WidthIncludingTrailingWhitespace)
            .DefaultIfEmpty(0)
            .Max();

        // Staggers when the spacing between neighbouring points is below the widest label plus the
        // gap. Example: plot width 300 and 14 points give 300 / 13 ≈ 23.1, which is less than a
        // 30-wide label plus 20, so labels alternate rows.
        return plotWidth / (snapshot.Points.Count - 1) < widestLabelWidth + AxisLabelMinimumGap;
    }

    private static IReadOnlyList<int> GetLabelIndices(
        MonitoredHighNoiseTrendMode mode,
        int pointCount)
    {
        if (pointCount <= 0)
        {
            return [];
        }

        int stride;
        // Hourly labels every third point and SevenDayDayNight labels every point; other modes label
        // every point up to eight and otherwise aim for about six labels.
        stride = mode switch
        {
            MonitoredHighNoiseTrendMode.Hourly => 3,
            MonitoredHighNoiseTrendMode.SevenDayDayNight => 1,
            _ when pointCount <= 8 => 1,
            _ => Math.Max(1, (int)Math.Ceiling(pointCount / 6.0))
        };

        var indices = new List<int>();
        // Example: 20 points in another mode give stride ceil(20 / 6) = 4, so indices 0, 4, 8, 12
        // and 16; the last index 19 is then added because 19 - 16 = 3 meets the threshold of 3.
        for (var index = 0; index < pointCount; index += stride)
        {
            indices.Add(index);
        }

        var lastIndex = pointCount - 1;
        // Appends the last point's label only when it is far enough from the previous label, at
        // least three quarters of a stride, so the final two labels do not collide. Hourly never
        // gets this extra label.
        if (mode != MonitoredHighNoiseTrendMode.Hourly &&
            indices[^1] != lastIndex &&
            lastIndex - indices[^1] >= Math.Max(1, (int)Math.Ceiling(stride * 0.75)))
        {
            indices.Add(lastIndex);
        }

        return indices;
    }

    private void DrawGrid(
        DrawingContext drawingContext,
        Rect plotBounds,
        int maximumCount,
        int scaleMaximumCount,
        IReadOnlyList<int> labelIndices,
        int pointCount,
        double pixelsPerDip,
        Brush axisBrush)
    {
        // A null GridLineBrush skips only the lines; the tick labels below are still drawn.
        if (GridLineBrush is not null)
        {
            var pen = new Pen(GridLineBrush, 1);
            for (var gridIndex = 0; gridIndex <= HorizontalGridIntervalCount; gridIndex++)
            {
                // Horizontal lines at the five evenly spaced tick heights, from top (index 0) to
                // bottom.
                var y = plotBounds.Top + (plotBounds.Height * gridIndex / HorizontalGridIntervalCount);
                drawingContext.DrawLine(pen, new Point(plotBounds.Left, y), new Point(plotBounds.Right, y));
            }

            // Vertical lines run only through points that get an axis label, so the grid thins out
            // with the labels.
            foreach (var labelIndex in labelIndices)
            {
                var x = GetX(plotBounds, labelIndex, pointCount);
                drawingContext.DrawLine(pen, new Point(x, plotBounds.Top), new Point(x, plotBounds.Bottom));
            }
        }

        // Tick labels are written 7 units left of the plot and vertically centred on their grid
        // line.
        if (maximumCount > 0)
        {
            for (var gridIndex = 0; gridIndex <= HorizontalGridIntervalCount; gridIndex++)
            {
                var tickValue = GetTickValue(scaleMaximumCount, gridIndex);
                var y = plotBounds.Top + (plotBounds.Height * gridIndex / HorizontalGridIntervalCount);
                DrawAxisText(
                    drawingContext,
                    tickValue.ToString(CultureInfo.InvariantCulture),
                    new Point(plotBounds.Left - 7, y),
                    pixelsPerDip,
                    axisBrush,
                    AxisTextHorizontalAlignment.Right,
                    AxisTextVerticalAlignment.Center);
            }
        }
        else
        {
            // With no positive count only a single zero is shown at the baseline instead of the
            // full scale.
            DrawAxisText(
                drawingContext,
                "0",
                new Point(plotBounds.Left - 7, plotBounds.Bottom),
                pixelsPerDip,
                axisBrush,
                AxisTextHorizontalAlignment.Right,
                AxisTextVerticalAlignment.Center);
        }
    }

    private static void DrawAxisSemanticLabel(
        DrawingContext drawingContext,
        double pixelsPerDip,
        Brush axisBrush)
    {
        // The fixed unit caption sits in the top-left corner of the control, inside the top margin
        // above the plot.
        DrawAxisText(
            drawingContext,
            "次数",
            new Point(2, 1),
            pixelsPerDip,
            axisBrush,
            AxisTextHorizontalAlignment.Left,
            AxisTextVerticalAlignment.Top);
    }

    /// <summary>
    /// maximumCount here receives the rounded scale maximum from OnRender, not the raw largest
    /// count.
    /// </summary>
    private void DrawSeries(
        DrawingContext drawingContext,
        Rect plotBounds,
        int maximumCount,
        IReadOnlyList<RenderPoint> points,
        Brush? lineBrush,
        Brush? areaBrush)
    {
        // Without a line brush nothing of the series is drawn, including the area fill and
        // markers.
        if (points.Count == 0 || lineBrush is null)
        {
            return;
        }

        var markers = points
            .Select((point, index) => new Point(
                GetX(plotBounds, index, points.Count),
                GetY(plotBounds, point.Count, maximumCount)))
            .ToArray();

        // Clipping to the plot keeps the thick line caps and markers on edge points from spilling
        // into the axis margins; the Pop at the end removes this clip.
        drawingContext.PushClip(new RectangleGeometry(plotBounds));

        // The area needs at least two points; a single point gets only its marker.
        if (areaBrush is not null && markers.Length > 1)
        {
            var areaGeometry = new StreamGeometry();
            using (var area = areaGeometry.Open())
            {
                // The closed figure starts on the baseline under the first marker, follows the
                // markers unstroked, and drops to the baseline under the last one, so closing it
                // fills down to the baseline.
                area.BeginFigure(new Point(markers[0].X, plotBounds.Bottom), isFilled: true, isClosed: true);
                area.LineTo(markers[0], isStroked: false, isSmoothJoin: false);
                area.PolyLineTo(markers.AsSpan(1).ToArray(), isStroked: false, isSmoothJoin: true);
                area.LineTo(new Point(markers[^1].X, plotBounds.Bottom), isStroked: false, isSmoothJoin: false);
            }

            // Freezing makes the geometry read-only once it is built.
            areaGeometry.Freeze();
            drawingContext.DrawGeometry(areaBrush, pen: null, areaGeometry);
        }

        // The stroked line uses the same markers as the area, so its top edge lines up with the
        // fill.
        if (markers.Length > 1)
        {
            var lineGeometry = new StreamGeometry();
            using (var line = lineGeometry.Open())
            {
                line.BeginFigure(markers[0], isFilled: false, isClosed: false);
                line.PolyLineTo(markers.AsSpan(1).ToArray(), isStroked: true, isSmoothJoin: true);
            }

            lineGeometry.Freeze();
            drawingContext.DrawGeometry(null, CreateSeriesPen(lineBrush), lineGeometry);
        }

        // Markers are drawn last inside the clip so they sit on top of the line.
        foreach (var marker in markers)
        {
            drawingContext.DrawEllipse(lineBrush, pen: null, marker, MarkerRadius, MarkerRadius);
        }

        drawingContext.Pop();
    }

    private Pen CreateSeriesPen(Brush lineBrush)
    {
        // Round joins and caps keep sharp direction changes and line ends from showing square
        // corners at larger thicknesses.
        return new Pen(lineBrush, LineThickness)
        {
            LineJoin = PenLineJoin.Round,
            StartLineCap = PenLineCap.Round,
            EndLineCap = PenLineCap.Round
        };
    }

    private static string FormatPointCountLabel(int count)
    {
        // Counts from CaptureSnapshot are already clamped to zero or more, so this guard does not
        // fire for snapshot points.
        ArgumentOutOfRangeException.ThrowIfNegative(count);

        return count.ToString(CultureInfo.InvariantCulture) + " 次";
    }

    private static Rect GetActivePointLabelBounds(Rect plotBounds, Point marker, Size labelSize)
    {
        // Centres the label on the marker, clamped to keep a 2-unit inset from the plot's sides;
        // maxLeft is never below minLeft, so Math.Clamp does not throw when the label is wider
        // than the plot.
        var minLeft = plotBounds.Left + 2;
        var maxLeft = Math.Max(minLeft, plotBounds.Right - 2 - labelSize.Width);
        var left = Math.Clamp(marker.X - (labelSize.Width / 2), minLeft, maxLeft);

        var minTop = plotBounds.Top + 2;
        var maxTop = Math.Max(minTop, plotBounds.Bottom - 2 - labelSize.Height);
        var aboveTop = marker.Y - ActivePointLabelGap - labelSize.Height;
        var belowTop = marker.Y + ActivePointLabelGap;
        // Prefers above the marker, then below, else clamps into the plot. Example: plot top 26,
        // marker Y 30, label height 24 give aboveTop -3, below the minimum 28, so the label goes
        // below at 39 if that fits.
        var top = aboveTop >= minTop
            ? aboveTop
            : belowTop <= maxTop
                ? belowTop
                : Math.Clamp(aboveTop, minTop, maxTop);

        return new Rect(new Point(left, top), labelSize);
    }

    private static void DrawAxisLabels(
        DrawingContext drawingContext,
        Rect plotBounds,
        IReadOnlyList<RenderPoint> points,
        IReadOnlyList<int> labelIndices,
        double pixelsPerDip,
        Brush axisBrush,
        bool staggerSevenDayLabels)
    {
        foreach (var labelIndex in labelIndices)
        {
            // The first label is left-aligned and the last right-aligned at their points so
            // neither extends past the plot edges; the rest are centred.
            var alignment = labelIndex == 0
                ? AxisTextHorizontalAlignment.Left
                : labelIndex == points.Count - 1
                    ? AxisTextHorizontalAlignment.Right
                    : AxisTextHorizontalAlignment.Center;

            DrawAxisText(
                drawingContext,
                points[labelIndex].AxisLabelText,
                new Point(
                    GetX(plotBounds, labelIndex, points.Count),
                    plotBounds.Bottom + 8 + (staggerSevenDayLabels ? (labelIndex % 2) * AxisLabelStaggerOffset : 0)),
                pixelsPerDip,
                axisBrush,
                alignment,
                AxisTextVerticalAlignment.Top);
        }
    }

    private void DrawActivePoint(
        DrawingContext drawingContext,
        Rect plotBounds,
        RenderSnapshot snapshot,
        int maximumCount)
    {
        // Hover takes priority over the keyboard selection; an index out of range for the current
        // snapshot draws nothing.
        var activeIndex = _hoveredPointIndex >= 0 ? _hoveredPointIndex : _keyboardPointIndex;
        if (activeIndex < 0 || activeIndex >= snapshot.Points.Count)
        {
            return;
        }

        var x = GetX(plotBounds, activeIndex, snapshot.Points.Count);
        // A null HoverGuideBrush drops only the dotted vertical guide; the enlarged marker is
        // still drawn.
        if (HoverGuideBrush is not null)
        {
            var pen = new Pen(HoverGuideBrush, 1) { DashStyle = DashStyles.Dot };
            drawingContext.DrawLine(pen, new Point(x, plotBounds.Top), new Point(x, plotBounds.Bottom));
        }

        var activePoint = snapshot.Points[activeIndex];
        DrawHoverMarker(
            drawingContext,
            new Point(x, GetY(plotBounds, activePoint.Count, maximumCount)),
            LineBrush);
    }

    private void DrawActivePointCountLabel(
        DrawingContext drawingContext,
        Rect plotBounds,
        RenderSnapshot snapshot,
        int maximumCount,
        double pixelsPerDip,
        Brush axisBrush)
    {
        // Unlike DrawActivePoint, the keyboard index only shows a count label while focus is
        // inside the chart.
        var activeIndex = _hoveredPointIndex >= 0
            ? _hoveredPointIndex
            : IsKeyboardFocusWithin
                ? _keyboardPointIndex
                : -1;
        if (activeIndex < 0 || activeIndex >= snapshot.Points.Count)
        {
            return;
        }

        var point = snapshot.Points[activeIndex];
        var text = CreateAxisText(FormatPointCountLabel(point.Count), pixelsPerDip, axisBrush);
        var marker = new Point(GetX(plotBounds, activeIndex, snapshot.Points.Count), GetY(plotBounds, point.Count, maximumCount));
        // Label size adds 8 units of padding on each side and 4 above and below, matching the text
        // offset used in DrawText below.
        var labelBounds = GetActivePointLabelBounds(
            plotBounds,
            marker,
            new Size(text.WidthIncludingTrailingWhitespace + 16, text.Height + 8));
        // With a null LineBrush the label box is drawn without an outline.
        var border = LineBrush is null ? null : new Pen(LineBrush, 1);

        drawingContext.DrawRoundedRectangle(
            PointLabelBackgroundBrush ?? SystemColors.WindowBrush,
            border,
            labelBounds,
            6,
            6);
        drawingContext.DrawText(
            text,
            new Point(labelBounds.Left + 8, labelBounds.Top + 4));
    }

    private void DrawKeyboardFocus(DrawingContext drawingContext)
    {
        // Draws the focus ring only while focused and when the control is large enough for the
        // inset rectangle.
        if (!IsKeyboardFocusWithin || FocusBorderBrush is null || ActualWidth < 4 || ActualHeight < 4)
        {
            return;
        }

        var pen = new Pen(FocusBorderBrush, 2);
        // Inset by 1 so the 2-unit pen, which straddles the rectangle's edge, stays inside the
        // control.
        var focusBounds = new Rect(1, 1, ActualWidth - 2, ActualHeight - 2);
        drawingContext.DrawRoundedRectangle(null, pen, focusBounds, 8, 8);
    }

    private static void DrawHoverMarker(DrawingContext drawingContext, Point point, Brush? brush)
    {
        if (brush is null)
        {
            return;
        }

        // An outlined ring with a filled dot of the normal marker size inside it.
        drawingContext.DrawEllipse(null, new Pen(brush, 2), point, 5, 5);
        drawingContext.DrawEllipse(brush, pen: null, point, MarkerRadius, MarkerRadius);
    }

    private static void DrawAxisText(
        DrawingContext drawingContext,
        string text,
        Point anchor,
        double pixelsPerDip,
        Brush brush,
        AxisTextHorizontalAlignment horizontalAlignment,
        AxisTextVerticalAlignment verticalAlignment)
    {
        var formattedText = CreateAxisText(text, pixelsPerDip, brush);

        // The anchor is the point the chosen edge or centre is placed on; unknown alignments fall
        // back to left and top.
        var left = horizontalAlignment switch
        {
            AxisTextHorizontalAlignment.Left => anchor.X,
            AxisTextHorizontalAlignment.Center => anchor.X - formattedText.Width / 2,
            AxisTextHorizontalAlignment.Right => anchor.X - formattedText.Width,
            _ => anchor.X
        };
        var top = verticalAlignment switch
        {
            AxisTextVerticalAlignment.Top => anchor.Y,
            AxisTextVerticalAlignment.Center => anchor.Y - formattedText.Height / 2,
            _ => anchor.Y
        };

        drawingContext.DrawText(formattedText, new Point(left, top));
    }

    private static FormattedText CreateAxisText(string text, double pixelsPerDip, Brush brush)
    {
        // Passing pixelsPerDip lets text be laid out for the monitor's DPI scaling.
        return new FormattedText(
            text,
            CultureInfo.CurrentUICulture,
            FlowDirection.LeftToRight,
            AxisTypeface,
            AxisFontSize,
            brush,
            pixelsPerDip);
    }

    private static double GetX(Rect plotBounds, int pointIndex, int pointCount)
    {
        // One point is centred; otherwise points are spread evenly with the first on the left edge
        // and the last on the right. Example: width 300, four points, index 2 gives Left + 200.
        return pointCount switch
        {
            <= 0 => plotBounds.Left,
            1 => plotBounds.Left + (plotBounds.Width / 2),
            _ => plotBounds.Left + (plotBounds.Width * pointIndex / (pointCount - 1))
        };
    }

    private static double GetY(Rect plotBounds, int count, int maximumCount)
    {
        // Example: count 30, scale 40, height 160 gives Bottom - 120; both arguments are floored
        // so this never divides by zero.
        return plotBounds.Bottom - (plotBounds.Height * Math.Max(0, count) / Math.Max(1, maximumCount));
    }

    private bool TryGetPointIndexAt(
        Point position,
        RenderSnapshot snapshot,
        out int pointIndex)
    {
        // Repeats OnRender's layout so hits are tested against the same plot rectangle and scale
        // that were drawn.
        var pixelsPerDip = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        var maximumCount = GetMaximumCount(snapshot);
        var scaleMaximumCount = GetScaleMaximumCount(maximumCount);
        var plotLeft = GetPlotLeft(scaleMaximumCount, pixelsPerDip);
        var plotWidth = Math.Max(0, ActualWidth - plotLeft - PlotRight);
        var staggerSevenDayLabels = ShouldStaggerSevenDayLabels(snapshot, plotWidth, pixelsPerDip);
        var plotBounds = GetPlotBounds(plotLeft, staggerSevenDayLabels);
        if (snapshot.Points.Count == 0 || plotBounds.Width < 1 || plotBounds.Height < 1 || !plotBounds.Contains(position))
        {
            pointIndex = 0;
            return false;
        }

        // Picks the nearest point by horizontal position. Example: five points, pointer 60% across
        // the plot gives round(0.6 * 4) = 2.
        pointIndex = snapshot.Points.Count == 1
            ? 0
            : Math.Clamp(
                (int)Math.Round((position.X - plotBounds.Left) / plotBounds.Width * (snapshot.Points.Count - 1)),
                0,
                snapshot.Points.Count - 1);
        var point = snapshot.Points[pointIndex];

        var markerX = GetX(plotBounds, pointIndex, snapshot.Points.Count);
        var markerY = GetY(plotBounds, point.Count, scaleMaximumCount);
        var deltaX = position.X - markerX;
        var deltaY = position.Y - markerY;
        // The nearest column still has to be within HoverHitRadius of its marker, measured as a
        // straight-line distance, so hovering empty space above or below a marker misses.
        if (deltaX * deltaX + deltaY * deltaY <= HoverHitRadius * HoverHitRadius)
        {
            return true;
        }

        // Out parameter is reset to 0 on failure; callers rely on the return value, not this
        // index.
        pointIndex = 0;
        return false;
    }

    private string GetAutomationName()
    {
        var snapshot = CaptureSnapshot();
        // Uses a built-in title when the trend's title is blank, and appends the selected point's
        // summary while a keyboard point is selected.
        var title = string.IsNullOrWhiteSpace(snapshot.TitleText) ? "高噪阈值触发次数趋势" : snapshot.TitleText;
        return _keyboardPointIndex >= 0 && _keyboardPointIndex < snapshot.Points.Count
            ? title + "，" + snapshot.Points[_keyboardPointIndex].SummaryText
            : title;
    }

    private string GetAutomationSummary()
    {
        var snapshot = CaptureSnapshot();
        // Summed as long so a total of large counts cannot overflow int.
        var total = snapshot.Points.Sum(point => (long)point.Count);
        // Three help texts: one for no data, one describing the selected point with navigation
        // keys, and one with the point count and total.
        if (snapshot.Points.Count == 0)
        {
            return GetAutomationName() + "。暂无高噪阈值触发。";
        }

        if (_keyboardPointIndex >= 0 && _keyboardPointIndex < snapshot.Points.Count)
        {
            return "当前数据点：" + snapshot.Points[_keyboardPointIndex].SummaryText + "。使用左右方向键逐点查看，Home 和 End 键跳到首尾。";
        }

        return $"{GetAutomationName()}。共 {snapshot.Points.Count.ToString(CultureInfo.CurrentCulture)} 个数据点，" +
               $"合计 {total.ToString(CultureInfo.CurrentCulture)} 次。聚焦图表后使用左右方向键逐点查看。";
    }

    private void ResetKeyboardPointSelection()
    {
        var snapshot = CaptureSnapshot();
        // When focused, the existing index is kept but clamped to the new point count (or becomes
        // 0 if there was none); when unfocused or empty the selection is cleared.
        var targetIndex = snapshot.Points.Count == 0
            ? -1
            : IsKeyboardFocusWithin
                ? Math.Clamp(_keyboardPointIndex < 0 ? 0 : _keyboardPointIndex, 0, snapshot.Points.Count - 1)
                : -1;
        SetKeyboardPointIndex(targetIndex, snapshot);
    }

    private void SetKeyboardPointIndex(int pointIndex, RenderSnapshot snapshot)
    {
        // Any negative request or an empty snapshot means no selection; other values are clamped
        // into range.
        var targetIndex = snapshot.Points.Count == 0 || pointIndex < 0
            ? -1
            : Math.Clamp(pointIndex, 0, snapshot.Points.Count - 1);
        // Returning on no change avoids redundant redraws and duplicate screen-reader
        // announcements.
        if (_keyboardPointIndex == targetIndex)
        {
            return;
        }

        // The old name must be read before the field changes, because GetAutomationName depends on
        // _keyboardPointIndex.
        var oldName = GetAutomationName();
        _keyboardPointIndex = targetIndex;
        var newName = GetAutomationName();
        InvalidateVisual();

        // Creates the peer when none exists yet, so the events can still be raised before any
        // automation client has asked for it.
        var peer = UIElementAutomationPeer.FromElement(this) ?? UIElementAutomationPeer.CreatePeerForElement(this);
        peer?.RaisePropertyChangedEvent(AutomationElementIdentifiers.NameProperty, oldName, newName);
        peer?.RaiseAutomationEvent(AutomationEvents.LiveRegionChanged);
    }

    private void ClearHoverSelection()
    {
        // Only redraws when a hover was actually set.
        if (_hoveredPointIndex == -1)
        {
            return;
        }

        _hoveredPointIndex = -1;
        InvalidateVisual();
    }

    /// <summary>
    /// An immutable copy of the trend taken per call, so one render or hit test works on consistent
    /// data even if the view model changes meanwhile.
    /// </summary>
    private sealed record RenderSnapshot(
        MonitoredHighNoiseTrendMode Mode,
        string TitleText,
        IReadOnlyList<RenderPoint> Points)
    {
        /// <summary>
        /// With no points the mode has no effect on layout, because label and stagger logic both
        /// return early on empty or single-point snapshots.
        /// </summary>
        public static RenderSnapshot Empty { get; } = new(
            MonitoredHighNoiseTrendMode.Hourly,
            string.Empty,
            []);
    }

    private readonly record struct RenderPoint(
        string AxisLabelText,
        int Count,
        string SummaryText);

    /// <summary>
    /// Exposes the chart to UI Automation as a custom control whose name and help text come from
    /// the chart's current selection and data.
    /// </summary>
    private sealed class StatisticsRangeTrendChartAutomationPeer : FrameworkElementAutomationPeer
    {
        public StatisticsRangeTrendChartAutomationPeer(StatisticsRangeTrendChart owner)
            : base(owner)
        {
        }

        protected override AutomationControlType GetAutomationControlTypeCore() => AutomationControlType.Custom;

        protected override string GetClassNameCore() => nameof(StatisticsRangeTrendChart);

        protected override string GetNameCore() => ((StatisticsRangeTrendChart)Owner).GetAutomationName();

        protected override string GetHelpTextCore() => ((StatisticsRangeTrendChart)Owner).GetAutomationSummary();
    }

    private enum AxisTextHorizontalAlignment
    {
        Left,
        Center,
        Right
    }

    private enum AxisTextVerticalAlignment
    {
        Top,
        Center
    }
}
