using System.Windows;
using System.Windows.Media.Animation;

namespace ValdeNo.App.Wpf.Theme;

/// <summary>
/// A CSS-style cubic-bezier easing: the curve runs from (0,0) to (1,1) through the control points
/// (X1,Y1) and (X2,Y2); x is the animation's time, y its progress.
/// </summary>
public sealed class LanlemexBezierEase : EasingFunctionBase
{
    public static readonly DependencyProperty X1Property = DependencyProperty.Register(
        nameof(X1), typeof(double), typeof(LanlemexBezierEase), new PropertyMetadata(0d));
    public static readonly DependencyProperty Y1Property = DependencyProperty.Register(
        nameof(Y1), typeof(double), typeof(LanlemexBezierEase), new PropertyMetadata(0d));
    public static readonly DependencyProperty X2Property = DependencyProperty.Register(
        nameof(X2), typeof(double), typeof(LanlemexBezierEase), new PropertyMetadata(1d));
    public static readonly DependencyProperty Y2Property = DependencyProperty.Register(
        nameof(Y2), typeof(double), typeof(LanlemexBezierEase), new PropertyMetadata(1d));

    public LanlemexBezierEase()
    {
        // The control points already describe the whole curve, so it is applied as given.
        EasingMode = EasingMode.EaseIn;
    }

    public double X1 { get => (double)GetValue(X1Property); set => SetValue(X1Property, value); }
    public double Y1 { get => (double)GetValue(Y1Property); set => SetValue(Y1Property, value); }
    public double X2 { get => (double)GetValue(X2Property); set => SetValue(X2Property, value); }
    public double Y2 { get => (double)GetValue(Y2Property); set => SetValue(Y2Property, value); }

    protected override double EaseInCore(double normalizedTime)
    {
        if (normalizedTime <= 0) return 0;
        if (normalizedTime >= 1) return 1;

        // Finds the curve parameter t whose x equals the time (Newton steps, then bisection if
        // the slope is too flat), and returns y at that t.
        double x1 = X1, x2 = X2;
        double t = normalizedTime;
        for (var i = 0; i < 8; i++)
        {
            var error = Bezier(t, x1, x2) - normalizedTime;
            if (Math.Abs(error) < 1e-6) return Bezier(t, Y1, Y2);
            var slope = BezierSlope(t, x1, x2);
            if (Math.Abs(slope) < 1e-6) break;
            t -= error / slope;
        }

        double low = 0, high = 1;
        t = normalizedTime;
        for (var i = 0; i < 30; i++)
        {
            var x = Bezier(t, x1, x2);
            if (Math.Abs(x - normalizedTime) < 1e-6) break;
            if (x < normalizedTime) low = t; else high = t;
            t = (low + high) / 2;
        }

        return Bezier(t, Y1, Y2);
    }

    protected override Freezable CreateInstanceCore() => new LanlemexBezierEase();

    private static double Bezier(double t, double p1, double p2)
    {
        var u = 1 - t;
        return 3 * u * u * t * p1 + 3 * u * t * t * p2 + t * t * t;
    }

    private static double BezierSlope(double t, double p1, double p2)
    {
        var u = 1 - t;
        return 3 * u * u * p1 + 6 * u * t * (p2 - p1) + 3 * t * t * (1 - p2);
    }
}
