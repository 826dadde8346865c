namespace ValdeNo.Presentation.ViewModels;

/// <summary>
/// Straight logical segment between two available saved curve centers. Segments are emitted only by
/// the view-model builder, so never synthesize an unavailable/uncalibrated replacement center.
/// </summary>
public sealed class EventCurveSegmentViewModel
{
    internal EventCurveSegmentViewModel(
        EventCurvePointViewModel startPoint,
        EventCurvePointViewModel endPoint)
    {
        StartPoint = startPoint ?? throw new ArgumentNullException(nameof(startPoint));
        EndPoint = endPoint ?? throw new ArgumentNullException(nameof(endPoint));
        // Both ends must carry a center value, so StartPlotY and EndPlotY can dereference
        // CenterPlotY without a null check.
        if (!StartPoint.HasCenterValue || !EndPoint.HasCenterValue)
        {
            throw new ArgumentException("A curve segment requires two available saved center points.");
        }
    }

    public EventCurvePointViewModel StartPoint { get; }

    public EventCurvePointViewModel EndPoint { get; }

    public double StartPlotX => StartPoint.PlotX;

    /// <summary>
    /// Safe dereference only because the constructor rejected points without a center value.
    /// </summary>
    public double StartPlotY => StartPoint.CenterPlotY!.Value;

    public double EndPlotX => EndPoint.PlotX;

    public double EndPlotY => EndPoint.CenterPlotY!.Value;
}
