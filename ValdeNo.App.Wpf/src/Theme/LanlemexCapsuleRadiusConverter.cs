/*
 * Converts a measured height into a CornerRadius of half that height, which makes a capsule shape.
 * The multi-value form also takes a configured radius and returns it unchanged when its top-left
 * value is below CapsuleSentinel. Converting back is not supported.
 */
using System.Windows.Data;

namespace ValdeNo.App.Wpf.Theme;

public sealed class LanlemexCapsuleRadiusConverter : IValueConverter, IMultiValueConverter
{
    public const double CapsuleSentinel = 999d;

    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) =>
        value is double height && height > 0
            ? new System.Windows.CornerRadius(height / 2)
            : new System.Windows.CornerRadius(0);

    public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        var height = values.Length > 0 && values[0] is double measuredHeight ? measuredHeight : 0;
        // Only TopLeft is compared with the sentinel. Example: height 30 with radius 8 returns 8,
        // while height 30 with radius 999 returns 15.
        if (values.Length > 1 && values[1] is System.Windows.CornerRadius configuredRadius && configuredRadius.TopLeft < CapsuleSentinel)
        {
            return configuredRadius;
        }

        // A height that is missing, not a double, or not positive gives a radius of 0 instead of a
        // capsule.
        return height > 0 ? new System.Windows.CornerRadius(height / 2) : new System.Windows.CornerRadius(0);
    }

    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) =>
        throw new NotSupportedException();

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture) =>
        throw new NotSupportedException();
}
