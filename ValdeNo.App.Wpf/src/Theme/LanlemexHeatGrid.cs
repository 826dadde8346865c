using System.Windows;
using System.Windows.Media;

namespace ValdeNo.App.Wpf.Theme;

/// <summary>
/// Draws the 7 × 24 weekday-by-hour grid of high-noise counts: one rounded cell per hour, Monday
/// in the top row, coloured by <see cref="LanlemexStatisticsShapes.HeatLevel"/> through the five
/// level brushes.
/// </summary>
public sealed class LanlemexHeatGrid : FrameworkElement
{
    public static readonly DependencyProperty CountsProperty =
        DependencyProperty.Register(
            nameof(Counts),
            typeof(IReadOnlyList<int>),
            typeof(LanlemexHeatGrid),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty LevelBrushesProperty =
        DependencyProperty.Register(
            nameof(LevelBrushes),
            typeof(IReadOnlyList<Brush>),
            typeof(LanlemexHeatGrid),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>168 counts indexed as weekday * 24 + hour, as CountByWeekdayAndHour returns them.</summary>
    public IReadOnlyList<int> Counts
    {
        get => (IReadOnlyList<int>)GetValue(CountsProperty);
        set => SetValue(CountsProperty, value);
    }

    /// <summary>Brushes for heat levels 0 to 4, in that order.</summary>
    public IReadOnlyList<Brush> LevelBrushes
    {
        get => (IReadOnlyList<Brush>)GetValue(LevelBrushesProperty);
        set => SetValue(LevelBrushesProperty, value);
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        const int rows = 7;
        const int columns = 24;
        const double gap = 2;
        var width = ActualWidth;
        var height = ActualHeight;
        var counts = Counts;
        var brushes = LevelBrushes;
        if (width <= 0 || height <= 0 || counts is null || counts.Count < rows * columns ||
            brushes is null || brushes.Count == 0)
        {
            return;
        }

        var cellWidth = Math.Max(1, (width - gap * (columns - 1)) / columns);
        var cellHeight = Math.Max(1, (height - gap * (rows - 1)) / rows);
        var radius = Math.Min(3, Math.Min(cellWidth, cellHeight) / 2);
        var maximum = 0;
        for (var index = 0; index < rows * columns; index++)
        {
            maximum = Math.Max(maximum, counts[index]);
        }

        for (var row = 0; row < rows; row++)
        {
            for (var column = 0; column < columns; column++)
            {
                var level = LanlemexStatisticsShapes.HeatLevel(counts[row * columns + column], maximum);
                // With fewer than five brushes the highest one stands for the levels above it.
                var brush = brushes[Math.Min(level, brushes.Count - 1)];
                drawingContext.DrawRoundedRectangle(
                    brush,
                    null,
                    new Rect(column * (cellWidth + gap), row * (cellHeight + gap), cellWidth, cellHeight),
                    radius,
                    radius);
            }
        }
    }
}
