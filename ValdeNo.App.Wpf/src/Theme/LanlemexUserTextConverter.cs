using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace ValdeNo.App.Wpf.Theme;

// Every user-entered string passes through LanlemexUserText before binding.
public sealed class LanlemexUserTextConverter : IValueConverter
{
    /// <summary>
    /// The binding parameter is passed as the first argument of LanlemexUserText.For, the bound
    /// string as the second.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => LanlemexUserText.For(parameter as string, value as string);

    /// <summary>
    /// Binding.DoNothing leaves the source untouched, so a two-way binding through this converter
    /// never writes back.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => Binding.DoNothing;
}

public sealed class LanlemexUserTextVisibilityConverter : IValueConverter
{
    /// <summary>
    /// Collapses when LanlemexUserText.For yields an empty string, so the element takes no layout
    /// space.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => LanlemexUserText.For(parameter as string, value as string).Length == 0 ? Visibility.Collapsed : Visibility.Visible;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => Binding.DoNothing;
}
