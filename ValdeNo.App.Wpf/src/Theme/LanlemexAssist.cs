/*
 * Defines attached properties that Lanlemex control styles read to get hover and pressed brushes,
 * a corner radius and a shadow opacity from the element they style. Each property is registered
 * once on this static class with a default value, and its Get and Set pair reads or writes it on
 * any DependencyObject. None of the properties has a change callback or coercion, so setting a
 * value does nothing until a style or template binds to it.
 */
using System.Windows;
using System.Windows.Media;

namespace ValdeNo.App.Wpf.Theme;

/// <summary>
/// Attached properties consumed by Lanlemex-derived control styles.
/// </summary>
public static class LanlemexAssist
{
    /// <summary>
    /// Brush a style can show while the pointer is over the element; the default is null, so a
    /// style that binds to it gets no background until one is set.
    /// </summary>
    public static readonly DependencyProperty HoverBackgroundProperty =
        DependencyProperty.RegisterAttached(
            "HoverBackground",
            typeof(Brush),
            typeof(LanlemexAssist),
            new FrameworkPropertyMetadata(null));

    /// <summary>
    /// Returns null when the property was never set on the element, because the registered default
    /// is null.
    /// </summary>
    public static Brush? GetHoverBackground(DependencyObject element) => (Brush?)element.GetValue(HoverBackgroundProperty);

    public static void SetHoverBackground(DependencyObject element, Brush? value) =>
        element.SetValue(HoverBackgroundProperty, value);

    /// <summary>
    /// Brush a style can show while the element is pressed; it also defaults to null.
    /// </summary>
    public static readonly DependencyProperty PressedBackgroundProperty =
        DependencyProperty.RegisterAttached(
            "PressedBackground",
            typeof(Brush),
            typeof(LanlemexAssist),
            new FrameworkPropertyMetadata(null));

    public static Brush? GetPressedBackground(DependencyObject element) => (Brush?)element.GetValue(PressedBackgroundProperty);

    public static void SetPressedBackground(DependencyObject element, Brush? value) =>
        element.SetValue(PressedBackgroundProperty, value);

    /// <summary>
    /// The default of 999 equals LanlemexCapsuleRadiusConverter.CapsuleSentinel, so controls are
    /// capsule-shaped unless a smaller radius is set. If the two values differ, the default stops
    /// producing capsules.
    /// </summary>
    public static readonly DependencyProperty CornerRadiusProperty =
        DependencyProperty.RegisterAttached(
            "CornerRadius",
            typeof(CornerRadius),
            typeof(LanlemexAssist),
            new FrameworkPropertyMetadata(new CornerRadius(999)));

    public static CornerRadius GetCornerRadius(DependencyObject element) => (CornerRadius)element.GetValue(CornerRadiusProperty);

    public static void SetCornerRadius(DependencyObject element, CornerRadius value) =>
        element.SetValue(CornerRadiusProperty, value);

    /// <summary>
    /// Opacity a style can apply to a shadow; it defaults to 0, so no shadow shows unless a value
    /// is set.
    /// </summary>
    public static readonly DependencyProperty ShadowOpacityProperty =
        DependencyProperty.RegisterAttached(
            "ShadowOpacity",
            typeof(double),
            typeof(LanlemexAssist),
            new FrameworkPropertyMetadata(0d));

    public static double GetShadowOpacity(DependencyObject element) => (double)element.GetValue(ShadowOpacityProperty);

    public static void SetShadowOpacity(DependencyObject element, double value) =>
        element.SetValue(ShadowOpacityProperty, value);
}
