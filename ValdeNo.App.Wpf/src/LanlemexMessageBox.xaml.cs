/*
 * Shows a modal dialog with one or two buttons and returns which choice was in effect when it
 * closed. `Show` builds the dialog and picks an owner through `ResolveOwner`, then blocks in
 * `ShowDialog` and reads `_choice` back. The constructor presets `_choice` to the cancel-side
 * answer. The click handlers overwrite it, so dismissing by Esc, a cancel button or the close
 * button still yields a defined result.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using ValdeNo.App.Wpf.Theme;

namespace ValdeNo.App.Wpf;

/// <summary>
/// Answer reported to callers. When a second button exists, `Secondary` is also the answer for any
/// dismissal that is not a primary click.
/// </summary>
internal enum LanlemexMessageBoxChoice
{
    Primary,
    Secondary,
}

public partial class LanlemexMessageBox : Window
{
    private const double MaximumDialogHeight = 520d;
    /// <summary>
    /// Preset in the constructor and read by `Show` after `ShowDialog` returns, so it must hold a
    /// valid answer even if no button is clicked.
    /// </summary>
    private LanlemexMessageBoxChoice _choice;

    private LanlemexMessageBox(
        string message,
        string title,
        string primaryText,
        string? secondaryText,
        bool secondaryIsDefault,
        bool primaryIsDestructive)
    {
        InitializeComponent();
        Title = title;
        TitleText.Text = title;
        MessageText.Text = message;
        AutomationProperties.SetHelpText(this, message);
        PrimaryButton.Content = primaryText;
        if (primaryIsDestructive)
        {
            PrimaryButton.Style = (Style)FindResource("DangerActionButtonStyle");
        }

        var hasSecondary = secondaryText is not null;
        var defaultButton = PrimaryButton;
        if (hasSecondary)
        {
            SecondaryButton.Content = secondaryText;
            SecondaryButton.Visibility = Visibility.Visible;
            // The secondary button is the cancel button, so Esc maps to `Secondary` regardless of
            // which button is the default.
            SecondaryButton.IsCancel = true;
            if (secondaryIsDefault)
            {
                defaultButton = SecondaryButton;
            }
        }
        else
        {
            // With a single button, the primary button is both default and cancel, so Enter and
            // Esc both close the dialog.
            PrimaryButton.IsCancel = true;
        }

        defaultButton.IsDefault = true;
        // The preset matches the cancel button chosen above, so the close button and Esc return
        // the same answer.
        _choice = hasSecondary ? LanlemexMessageBoxChoice.Secondary : LanlemexMessageBoxChoice.Primary;

        // Measures the card at the window's width with unbounded height, then fits the window to
        // it. For example, a desired height of 347.2 gives 348, while 600 is capped at 520.
        Card.Measure(new Size(Width, double.PositiveInfinity));
        Height = Math.Min(MaximumDialogHeight, Math.Ceiling(Card.DesiredSize.Height));

        Loaded += (_, _) =>
        {
            LanlemexMotion.PlayDialogIn(Card);
            defaultButton.Focus();
        };
    }

    internal static LanlemexMessageBoxChoice Show(
        Window owner,
        string message,
        string title,
        string primaryText,
        string? secondaryText = null,
        bool secondaryIsDefault = false,
        bool primaryIsDestructive = false)
    {
        var dialog = new LanlemexMessageBox(
            message,
            title,
            primaryText,
            secondaryText,
            secondaryIsDefault,
            primaryIsDestructive);

        var visibleActiveOwner = ResolveOwner(owner);
        if (visibleActiveOwner is not null)
        {
            dialog.Owner = visibleActiveOwner;
        }
        else
        {
            dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            dialog.ShowInTaskbar = true;
        }

        dialog.ShowDialog();
        return dialog._choice;
    }

    /// <summary>
    /// Returns null when there is no owner or the owner has no presentation source. Otherwise it
    /// prefers a visible, active window owned by `owner`, so the dialog stacks above an open child
    /// window rather than behind it.
    /// </summary>
    private static Window? ResolveOwner(Window? owner)
    {
        if (owner is null || PresentationSource.FromVisual(owner) is null)
        {
            return null;
        }

        foreach (Window ownedWindow in owner.OwnedWindows)
        {
            if (ownedWindow.IsVisible && ownedWindow.IsActive)
            {
                return ownedWindow;
            }
        }

        return owner;
    }

    private void PrimaryButton_OnClick(object sender, System.Windows.RoutedEventArgs e)
        => Choose(LanlemexMessageBoxChoice.Primary, PrimaryButton);

    private void SecondaryButton_OnClick(object sender, System.Windows.RoutedEventArgs e)
        => Choose(LanlemexMessageBoxChoice.Secondary, SecondaryButton);

    /// <summary>
    /// A cancel button is not closed here; WPF's cancel handling closes the modal window, and
    /// `_choice` is already set by then.
    /// </summary>
    private void Choose(LanlemexMessageBoxChoice choice, Button button)
    {
        _choice = choice;
        if (!button.IsCancel)
        {
            Close();
        }
    }

    /// <summary>
    /// Leaves `_choice` at its preset, which is `Secondary` when two buttons exist and `Primary`
    /// otherwise.
    /// </summary>
    private void CloseButton_OnClick(object sender, System.Windows.RoutedEventArgs e) => Close();
}
