using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;

// Motion vocabulary for the theme: entrance and emphasis effects plus
// reusable motion primitives — hover lift, press ripple, segment indicator
// slide, content fade-in, popup and appear transitions.
//
// Design constants live in this one file: change LanlemexMotion.Standard,
// Duration.Fast/Medium/Slow, and the PressScale / RippleBrush / HoverLift
// attached-property defaults in one place to retune the feel of the interface.
//
// Conventions the primitives follow (keep any new motion consistent with them):
//   - Separate transforms stack cleanly: a control with a lift + scale uses a
//     TransformGroup holding a ScaleTransform and a TranslateTransform
//     (see EnsureTransforms).
//   - Slide-in content travels with Enter, while the shared segmented
//     indicator travels with Standard.
//   - Reduced motion collapses everything at once: with the system's
//     client-area animation turned off, every primitive here collapses to
//     instant state changes.

namespace ValdeNo.App.Wpf.Theme;

/// <summary>
/// Static helpers only; every handler and flag here is shared process-wide, so per-element state
/// lives in the element's own RenderTransform and attached properties.
/// </summary>
public static class LanlemexMotion
{
    // ── shared vocabulary ──────────────────────────────────────────────

    // Reduced-motion flag. Every attached behavior and animation helper in
    // this file consults it first; it follows the system's client-area
    // animation setting live.
    public static bool MovementEnabled => SystemParameters.ClientAreaAnimation;

    // Shared motion vocabulary.
    public static readonly Duration Fast = new Duration(TimeSpan.FromMilliseconds(120));
    /// <summary>
    /// Keep Fast shortest of the hover/reset tokens; hover lift and every reset use it, so raising
    /// it makes leave-then-enter feel laggy.
    /// </summary>
    public static readonly Duration Medium = new Duration(TimeSpan.FromMilliseconds(200));
    public static readonly Duration Slow = new Duration(TimeSpan.FromMilliseconds(280));
    /// <summary>
    /// Press is shorter than Fast so the shrink lands before a quick click releases; OnReleased
    /// then takes Slow for the bounce back.
    /// </summary>
    public static readonly Duration Press = new Duration(TimeSpan.FromMilliseconds(80));
    public static readonly Duration DialogIn = new Duration(TimeSpan.FromMilliseconds(240));
    public static readonly Duration DialogOut = new Duration(TimeSpan.FromMilliseconds(160));
    public static readonly Duration TabSlide = new Duration(TimeSpan.FromMilliseconds(260));
    public static readonly Duration TabContent = new Duration(TimeSpan.FromMilliseconds(220));
    /// <summary>
    /// The ripple outlives the press and release animations, so a fast double-click can leave two
    /// ellipses in the host at once until each fade completes.
    /// </summary>
    public static readonly Duration Ripple = new Duration(TimeSpan.FromMilliseconds(450));

    // Easings are frozen so one instance can be shared by every animation.
    public static readonly IEasingFunction Standard = Freeze(new LanlemexBezierEase { X1 = 0.2, Y1 = 0, X2 = 0, Y2 = 1 });
    public static readonly IEasingFunction Enter = Freeze(new LanlemexBezierEase { X1 = 0, Y1 = 0, X2 = 0.2, Y2 = 1 });
    public static readonly IEasingFunction Exit = Freeze(new LanlemexBezierEase { X1 = 0.4, Y1 = 0, X2 = 1, Y2 = 1 });
    /// <summary>
    /// Y1 above 1 makes this curve overshoot its target, so a value animated to 1.0 briefly exceeds
    /// 1.0 before settling.
    /// </summary>
    public static readonly IEasingFunction Back = Freeze(new LanlemexBezierEase { X1 = 0.34, Y1 = 1.56, X2 = 0.64, Y2 = 1 });

    // Whether movement was enabled when the app started — distinct from the
    // live MovementEnabled value, which follows the system setting at runtime.
    // This snapshot is captured once at class-initialization time.
    public static bool MovementEnabledAtStartup { get; } = SystemParameters.ClientAreaAnimation;

    /// <summary>
    /// Freezing makes the shared instance immutable and usable from any animation; the same object
    /// is returned for chaining in the field initializers.
    /// </summary>
    private static LanlemexBezierEase Freeze(LanlemexBezierEase ease)
    {
        ease.Freeze();
        return ease;
    }

    // Motion capability marker. Turning this attached property on installs
    // the behaviors below — hover lift, press scale and ripple.
    public static readonly DependencyProperty IsInteractiveProperty =
        DependencyProperty.RegisterAttached(
            "IsInteractive", typeof(bool), typeof(LanlemexMotion),
            new PropertyMetadata(false, OnIsInteractiveChanged));

    /// <summary>
    /// The property-changed callback attaches handlers only on a false→true change, so setting true
    /// twice never subscribes twice.
    /// </summary>
    public static bool GetIsInteractive(DependencyObject element) => (bool)element.GetValue(IsInteractiveProperty);
    public static void SetIsInteractive(DependencyObject element, bool value) => element.SetValue(IsInteractiveProperty, value);

    /// <summary>
    /// Default 1.0 lifts 1 device-independent pixel; zero or a negative value disables the lift
    /// entirely (see OnMouseEnter).
    /// </summary>
    public static readonly DependencyProperty HoverLiftProperty =
        DependencyProperty.RegisterAttached(
            "HoverLift", typeof(double), typeof(LanlemexMotion), new PropertyMetadata(1.0));

    public static double GetHoverLift(DependencyObject element) => (double)element.GetValue(HoverLiftProperty);
    public static void SetHoverLift(DependencyObject element, double value) => element.SetValue(HoverLiftProperty, value);

    /// <summary>
    /// A multiplier, not an offset: 0.97 renders the element at 97% of its size around its center
    /// while pressed.
    /// </summary>
    public static readonly DependencyProperty PressScaleProperty =
        DependencyProperty.RegisterAttached(
            "PressScale", typeof(double), typeof(LanlemexMotion), new PropertyMetadata(0.97));

    public static double GetPressScale(DependencyObject element) => (double)element.GetValue(PressScaleProperty);
    public static void SetPressScale(DependencyObject element, double value) => element.SetValue(PressScaleProperty, value);

    /// <summary>
    /// Null means no ripple; StartRipple returns before touching the template.
    /// </summary>
    public static readonly DependencyProperty RippleBrushProperty =
        DependencyProperty.RegisterAttached(
            "RippleBrush", typeof(Brush), typeof(LanlemexMotion), new PropertyMetadata(null));

    public static Brush? GetRippleBrush(DependencyObject element) => (Brush?)element.GetValue(RippleBrushProperty);
    public static void SetRippleBrush(DependencyObject element, Brush? value) => element.SetValue(RippleBrushProperty, value);

    // ── hover lift · press · ripple ────────────────────────────────────

    // An element lifts by its HoverLift amount while the cursor is over it;
    // presses scale it down to its PressScale; a control with a RippleBrush
    // plays a single ripple from the click point, clipped to its host.
    //
    // The three behaviors share one RenderTransform
    // (Group: Scale, Translate) so they stay composable: a lifted,
    // pressed element scales around its own center at its lifted height.
    private static void OnIsInteractiveChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // Attaching to a non-FrameworkElement is silently ignored, since the handlers need
        // RenderTransform and IsEnabled.
        if (d is not FrameworkElement element)
        {
            return;
        }

        if ((bool)e.NewValue)
        {
            // Preview events are used so the press still registers when a child control, such as a
            // button's content, handles the bubbling mouse events.
            element.MouseEnter += OnMouseEnter;
            element.MouseLeave += OnMouseLeave;
            element.PreviewMouseLeftButtonDown += OnPressed;
            element.PreviewMouseLeftButtonUp += OnReleased;
            element.IsEnabledChanged += OnEnabledChanged;
        }
        else
        {
            // Each handler is a static method group, so removal matches the exact delegate added
            // above.
            element.MouseEnter -= OnMouseEnter;
            element.MouseLeave -= OnMouseLeave;
            element.PreviewMouseLeftButtonDown -= OnPressed;
            element.PreviewMouseLeftButtonUp -= OnReleased;
            element.IsEnabledChanged -= OnEnabledChanged;
        }
    }

    // Reuses an existing Scale+Translate group so transforms never double up.
    private static (ScaleTransform Scale, TranslateTransform Translate) EnsureTransforms(FrameworkElement element)
    {
        // Only the exact shape this file builds, Scale first and Translate second, is reused; any
        // other RenderTransform set in XAML is replaced and lost.
        if (element.RenderTransform is TransformGroup { Children.Count: 2 } group
            && group.Children[0] is ScaleTransform s
            && group.Children[1] is TranslateTransform t
            && !group.IsFrozen) // a frozen group must never mutate; fall through to build a fresh one
        {
            return (s, t);
        }

        var scale = new ScaleTransform(1, 1);
        var translate = new TranslateTransform(0, 0);
        // Centered origin makes the press scale shrink toward the middle rather than the top-left
        // corner.
        element.RenderTransformOrigin = new Point(0.5, 0.5);
        element.RenderTransform = new TransformGroup { Children = { scale, translate } };
        return (scale, translate);
    }

    private static void OnMouseEnter(object? sender, MouseEventArgs e)
    {
        // Disabled elements and reduced motion skip the lift entirely; OnMouseLeave still resets,
        // so a lift started before a setting change is undone.
        if (sender is not FrameworkElement element || !element.IsEnabled || !MovementEnabled)
        {
            return;
        }

        var lift = GetHoverLift(element);
        if (lift > 0)
        {
            // Negative Y moves up: HoverLift 1.0 animates Translate.Y to -1.
            Animate(EnsureTransforms(element).Translate, TranslateTransform.YProperty, -lift, Fast, Standard);
        }
    }

    private static void OnMouseLeave(object? sender, MouseEventArgs e)
    {
        if (sender is FrameworkElement element)
        {
            // Leaving also undoes a held press, so dragging off a pressed element restores its
            // full size without waiting for the release.
            ResetTransforms(element);
        }
    }

    // A press that's still held when the element goes disabled must
    // eventually unscale — OnReleased won't fire for it once IsEnabled is
    // false, so this catches that case instead of leaving the element shrunken.
    private static void OnEnabledChanged(object? sender, DependencyPropertyChangedEventArgs e)
    {
        if (sender is FrameworkElement element && !(bool)e.NewValue)
        {
            ResetTransforms(element);
        }
    }

    // Only resets an element that carries a transform group. Every animation
    // below uses Fast/Standard.
    private static void ResetTransforms(FrameworkElement element)
    {
        // Elements that were never lifted or pressed have no group, and creating one here would
        // replace their own RenderTransform for nothing.
        if (element.RenderTransform is not TransformGroup)
        {
            return;
        }

        // Animations run even with reduced motion so a transform left mid-lift or mid-press
        // returns to rest.
        var (scale, translate) = EnsureTransforms(element);
        Animate(translate, TranslateTransform.YProperty, 0, Fast, Standard);
        Animate(scale, ScaleTransform.ScaleXProperty, 1, Fast, Standard);
        Animate(scale, ScaleTransform.ScaleYProperty, 1, Fast, Standard);
    }

    // Press scales the group down by the element's PressScale amount; Back
    // bounces it past 1.0 on release before settling (see OnReleased).
    private static void OnPressed(object? sender, MouseButtonEventArgs e)
    {
        if (sender is not FrameworkElement element || !element.IsEnabled || !MovementEnabled)
        {
            return;
        }

        var (scale, _) = EnsureTransforms(element);
        var pressScale = GetPressScale(element);
        Animate(scale, ScaleTransform.ScaleXProperty, pressScale, Press, Standard);
        Animate(scale, ScaleTransform.ScaleYProperty, pressScale, Press, Standard);

        // The position is taken relative to the element itself; StartRipple treats it as canvas
        // coordinates, so the host is expected to share the element's origin.
        StartRipple(element, e.GetPosition(element));
    }

    private static void OnReleased(object? sender, MouseButtonEventArgs e)
    {
        // Without a group there is nothing pressed to restore, and releasing must not build a
        // transform for an element that was never pressed.
        if (sender is not FrameworkElement element || element.RenderTransform is not TransformGroup)
        {
            return;
        }

        var (scale, _) = EnsureTransforms(element);
        // Back: bounces past 1.0 before settling.
        Animate(scale, ScaleTransform.ScaleXProperty, 1, Slow, Back);
        // Release runs even when movement is disabled, so a press begun before the setting changed
        // still returns to scale 1.
        Animate(scale, ScaleTransform.ScaleYProperty, 1, Slow, Back);
    }

    // A control's "RippleHost" canvas emits a ripple — a clipped expanding
    // circle from the click point, fading out as it grows.
    //
    // "RippleHost" is a Canvas a control template defines; it is purely a
    // clipped drawing surface, so no input handling or focus behavior is
    // introduced here.
    private static void StartRipple(FrameworkElement element, Point origin)
    {
        // Any missing piece (brush, template, named Canvas, or a zero-width host before layout)
        // skips the ripple without error.
        var brush = GetRippleBrush(element);
        if (brush is null || element is not Control { Template: { } template } control
            || template.FindName("RippleHost", control) is not Canvas host || host.ActualWidth <= 0)
        {
            return;
        }

        // The host's diagonal: any click point inside a 120×40 host is at most √(120²+40²) ≈ 126.5
        // from every corner, so a circle of that radius always covers it.
        var radius = Math.Sqrt((host.ActualWidth * host.ActualWidth) + (host.ActualHeight * host.ActualHeight));
        // Clip to a rounded rect with corners of at most 20px, never more
        // than half the host's height.
        var corner = Math.Min(host.ActualHeight / 2, 20);
        // Clipping here rather than in XAML keeps the clip in step with the host's current size on
        // every press; a 30px-tall host gets 15px corners.
        host.Clip = new RectangleGeometry(new Rect(0, 0, host.ActualWidth, host.ActualHeight), corner, corner);

        var scale = new ScaleTransform(0, 0);
        var ripple = new Ellipse
        {
            Width = radius * 2,
            Height = radius * 2,
            Fill = brush,
            IsHitTestVisible = false,
            RenderTransformOrigin = new Point(0.5, 0.5),
            RenderTransform = scale
        };
        // Offsetting by the radius centers the ellipse on the click point.
        Canvas.SetLeft(ripple, origin.X - radius);
        Canvas.SetTop(ripple, origin.Y - radius);
        host.Children.Add(ripple);

        // Scale out with Enter, fade the Ellipse's own Opacity, and remove
        // the child once the fade-out completes.
        var grow = new DoubleAnimation(0, 1, Ripple) { EasingFunction = Enter };
        var fade = new DoubleAnimation(1, 0, Ripple) { EasingFunction = Enter };
        // Removing on completion keeps the canvas from accumulating one ellipse per click.
        fade.Completed += (_, _) => host.Children.Remove(ripple);

        scale.BeginAnimation(ScaleTransform.ScaleXProperty, grow);
        scale.BeginAnimation(ScaleTransform.ScaleYProperty, grow);
        ripple.BeginAnimation(UIElement.OpacityProperty, fade);
    }

    // ── transform primitive ────────────────────────────────────────────

    // One place owns the to-value / duration / easing triple. Primitives
    // never animate a frozen transform — they replace it on the target
    // (EnsureTransforms above).
    private static void Animate(
        Animatable target, DependencyProperty property,
        double to, Duration duration, IEasingFunction easing)
    {
        // The from-value is omitted so each animation starts at the current animated value,
        // letting a reset interrupt a lift mid-flight without a jump.
        var animation = new DoubleAnimation(to, duration) { EasingFunction = easing };
        target.BeginAnimation(property, animation);
    }

    // ── segment indicator slide ───────────────────────────────────────

    // A sliding selection pill tracks the chosen tab of a TabControl. It
    // slides only on a selection change; loading, resizing and visibility
    // changes reposition it instantly to the tab's current layout. It is
    // collapsed while no visible selected tab can be found.
    public static readonly DependencyProperty SegmentIndicatorForProperty =
        DependencyProperty.RegisterAttached(
            "SegmentIndicatorFor", typeof(TabControl), typeof(LanlemexMotion),
            new PropertyMetadata(null, OnSegmentIndicatorForChanged));

    public static TabControl? GetSegmentIndicatorFor(DependencyObject element) =>
        (TabControl?)element.GetValue(SegmentIndicatorForProperty);
    public static void SetSegmentIndicatorFor(DependencyObject element, TabControl? value) =>
        element.SetValue(SegmentIndicatorForProperty, value);

    private static void OnSegmentIndicatorForChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not FrameworkElement indicator || e.NewValue is not TabControl tabs)
        {
            return;
        }

        var firstPlacement = true;

        void PositionIndicator(bool animate)
        {
            // Reading the container through the generator returns null while items are still being
            // generated; the indicator is hidden until a later pass finds it.
            if (tabs.ItemContainerGenerator.ContainerFromIndex(tabs.SelectedIndex) is not TabItem selected
                || !selected.IsVisible
                || VisualTreeHelper.GetParent(indicator) is not UIElement parent
                || !selected.IsDescendantOf(tabs))
            {
                indicator.Visibility = Visibility.Collapsed;
                return;
            }

            Point origin;
            try
            {
                // TransformToAncestor throws when the tab is not under the indicator's parent,
                // such as mid-template change; the indicator then keeps its last position.
                origin = selected.TransformToAncestor(parent).Transform(new Point(0, 0));
            }
            catch (InvalidOperationException)
            {
                return;
            }

            indicator.Visibility = Visibility.Visible;

            // A frozen or foreign transform is replaced because a frozen one cannot be animated or
            // assigned.
            if (indicator.RenderTransform is not TranslateTransform translate || translate.IsFrozen)
            {
                translate = new TranslateTransform();
                indicator.RenderTransform = translate;
            }

            var width = selected.ActualWidth;
            // The first placement never animates, so the pill appears in place on load rather than
            // sliding in from zero.
            if (animate && !firstPlacement && MovementEnabled)
            {
                // Width grows to the target's width while the pill travels.
                Animate(translate, TranslateTransform.XProperty, origin.X, TabSlide, Standard);
                indicator.BeginAnimation(FrameworkElement.WidthProperty, new DoubleAnimation(width, TabSlide) { EasingFunction = Standard });
            }
            else
            {
                // Clear running animations before setting the values directly.
                translate.BeginAnimation(TranslateTransform.XProperty, null);
                indicator.BeginAnimation(FrameworkElement.WidthProperty, null);
                translate.X = origin.X;
                indicator.Width = width;
            }

            firstPlacement = false;
        }

        tabs.SelectionChanged += (_, args) =>
        {
            // SelectionChanged bubbles from nested selectors inside tab content; only the
            // TabControl's own change moves the pill.
            if (ReferenceEquals(args.OriginalSource, tabs))
            {
                // Deferred to Loaded priority so the newly selected tab has been laid out before
                // its position is measured.
                tabs.Dispatcher.BeginInvoke(() => PositionIndicator(true), DispatcherPriority.Loaded);
                FadeInContent(tabs);
            }
        };
        indicator.Loaded += (_, _) => tabs.Dispatcher.BeginInvoke(() => PositionIndicator(false), DispatcherPriority.Loaded);
        tabs.SizeChanged += (_, _) => PositionIndicator(false);
        tabs.IsVisibleChanged += (_, _) => PositionIndicator(false);
        // Only items that are TabItem instances at hookup time are watched; tabs generated from
        // data or added later get no per-item handlers.
        foreach (var tab in tabs.Items)
        {
            if (tab is TabItem item)
            {
                item.IsVisibleChanged += (_, _) => tabs.Dispatcher.BeginInvoke(() => PositionIndicator(false), DispatcherPriority.Loaded);
                item.SizeChanged += (_, _) => PositionIndicator(false);
            }
        }
    }

    private static void FadeInContent(TabControl tabs)
    {
        // Uses the standard TabControl template part; a template without it gets no content fade.
        if (tabs.Template?.FindName("PART_SelectedContentHost", tabs) is not FrameworkElement content)
        {
            return;
        }

        // Opacity fades even under reduced motion; only the 8px slide is gated.
        content.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1, TabContent) { EasingFunction = Enter });

        if (MovementEnabled)
        {
            if (content.RenderTransform is not TranslateTransform slide || slide.IsFrozen)
            {
                slide = new TranslateTransform();
                content.RenderTransform = slide;
            }
            slide.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(8, 0, TabContent) { EasingFunction = Enter });
        }
    }

    // ── content appear ────────────────────────────────────────────────

    // An element marked with FadeInOnLoad plays one appear when it loads
    // and another on every hidden→visible transition, so a
    // visibility-toggled panel animates on every open.
    public static readonly DependencyProperty FadeInOnLoadProperty =
        DependencyProperty.RegisterAttached("FadeInOnLoad", typeof(bool), typeof(LanlemexMotion),
            new PropertyMetadata(false, OnFadeInOnLoadChanged));

    // A dialog card fades in while scaling up from 96%.
    public static void PlayDialogIn(FrameworkElement card)
    {
        card.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1, DialogIn) { EasingFunction = Enter });
        if (MovementEnabled)
        {
            // Replaces any existing RenderTransform, including a hover/press group on the card.
            var scale = new ScaleTransform(0.96, 0.96);
            card.RenderTransformOrigin = new Point(0.5, 0.5);
            card.RenderTransform = scale;
            var grow = new DoubleAnimation(0.96, 1, DialogIn) { EasingFunction = Enter };
            scale.BeginAnimation(ScaleTransform.ScaleXProperty, grow);
            scale.BeginAnimation(ScaleTransform.ScaleYProperty, grow);
        }
    }

    public static bool GetFadeInOnLoad(DependencyObject element) => (bool)element.GetValue(FadeInOnLoadProperty);
    public static void SetFadeInOnLoad(DependencyObject element, bool value) => element.SetValue(FadeInOnLoadProperty, value);

    private static void OnFadeInOnLoadChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not FrameworkElement element || !(bool)e.NewValue)
        {
            return;
        }

        // Handlers are added on every false→true change and never removed, so toggling the
        // property on repeatedly plays the appear several times.
        element.Loaded += (_, _) => PlayAppear(element);
        element.IsVisibleChanged += (_, args) =>
        {
            if ((bool)args.NewValue)
            {
                PlayAppear(element);
            }
        };
    }

    // A surface that appears rises 8px into place while fading in.
    public static void PlayAppear(FrameworkElement element)
    {
        element.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1, Slow) { EasingFunction = Enter });
        if (MovementEnabled)
        {
            var slide = new TranslateTransform();
            // The translate overwrites any existing RenderTransform on the element.
            element.RenderTransform = slide;
            // Starts 8px below and rises to rest: Y animates from 8 to 0.
            slide.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(8, 0, Slow) { EasingFunction = Enter });
        }
    }

    // A popup is a separate visual tree, so its child's opacity/transform are
    // driven by the popup's own Opened event rather than the hosting window's
    // clock — see OnAnimatePopupChanged below.
    public static readonly DependencyProperty AnimatePopupProperty =
        DependencyProperty.RegisterAttached("AnimatePopup", typeof(bool), typeof(LanlemexMotion),
            new PropertyMetadata(false, OnAnimatePopupChanged));

    public static bool GetAnimatePopup(DependencyObject element) => (bool)element.GetValue(AnimatePopupProperty);
    public static void SetAnimatePopup(DependencyObject element, bool value) => element.SetValue(AnimatePopupProperty, value);

    private static void OnAnimatePopupChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not Popup popup || !(bool)e.NewValue)
        {
            return;
        }

        // The child is animated on every open, since Opened fires each time the popup is shown.
        popup.Opened += (_, _) =>
        {
            if (popup.Child is not FrameworkElement child)
            {
                return;
            }

            // 160ms settles quicker than the 280ms Slow token: a popup's
            // entrance reads as just-opened UI (a picker, a menu), not a
            // heavier transition a Window uses.
            var animationDuration = new Duration(TimeSpan.FromMilliseconds(160));
            child.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1, animationDuration) { EasingFunction = Enter });
            if (MovementEnabled)
            {
                // A shorter travel than PlayAppear's 8px — popups are small
                // anchored surfaces, not whole-section reveals.
                var slide = new TranslateTransform();
                child.RenderTransform = slide;
                // Starts 6px above and drops into place, the opposite direction from PlayAppear's
                // rise.
                slide.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(-6, 0, animationDuration) { EasingFunction = Enter });
            }
        };
    }
}
