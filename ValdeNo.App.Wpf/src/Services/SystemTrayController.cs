/*
 * Hosts the tray icon and its two-item menu, wired to the callbacks given at construction.
 * UpdateStatus rewrites the tooltip, and ShowBackgroundRunningNotice shows a balloon whose click
 * also shows the window. Dispose hides the icon, then releases the menu, the NotifyIcon and any
 * extracted icon.
 */
using System.Drawing;
using System.Windows.Forms;

namespace ValdeNo.App.Wpf.Services;

/// <summary>
/// The notification-area icon shown while monitoring continues with the window hidden: a click
/// shows the window again, the menu offers "open" and "exit".
/// </summary>
internal sealed class SystemTrayController : IDisposable
{
    /// <summary>
    /// Example: a 70-character tooltip is cut to its first 62 characters plus "…", which makes
    /// exactly 63.
    /// </summary>
    private const int MaximumToolTipLength = 63;
    private const string Title = "Lanlemex 噪音监测";

    private readonly NotifyIcon _notifyIcon;
    /// <summary>
    /// Holds the icon extracted from the executable; it stays null when extraction failed, and the
    /// constructor then falls back to the shared system icon.
    /// </summary>
    private readonly Icon? _ownedIcon;

    public SystemTrayController(Action showWindow, Action exitApplication)
    {
        ArgumentNullException.ThrowIfNull(showWindow);
        ArgumentNullException.ThrowIfNull(exitApplication);

        _ownedIcon = TryLoadProgramIcon();
        var menu = new ContextMenuStrip();
        menu.Items.Add("打开噪音监测", null, (_, _) => showWindow());
        menu.Items.Add("退出", null, (_, _) => exitApplication());
        _notifyIcon = new NotifyIcon
        {
            Icon = _ownedIcon ?? SystemIcons.Application,
            Text = Title,
            ContextMenuStrip = menu,
            Visible = true
        };
        _notifyIcon.MouseClick += (_, e) =>
        {
            // Only a left click shows the window; a right click opens the context menu.
            if (e.Button == MouseButtons.Left)
            {
                showWindow();
            }
        };
        _notifyIcon.BalloonTipClicked += (_, _) => showWindow();
    }

    public void UpdateStatus(string statusText)
    {
        var text = string.IsNullOrWhiteSpace(statusText) ? Title : Title + " · " + statusText.Trim();
        // NotifyIcon rejects tooltips longer than its limit, so the status is shortened.
        _notifyIcon.Text = text.Length <= MaximumToolTipLength ? text : text[..(MaximumToolTipLength - 1)] + "…";
    }

    public void ShowBackgroundRunningNotice()
    {
        _notifyIcon.ShowBalloonTip(
            5000,
            Title,
            "窗口已关闭，监测仍在后台运行。点击这里的图标可以重新打开；要完全退出请在图标菜单里选“退出”。",
            ToolTipIcon.Info);
    }

    public void Dispose()
    {
        // The icon is hidden first so it leaves the notification area before its handle is
        // released.
        _notifyIcon.Visible = false;
        _notifyIcon.ContextMenuStrip?.Dispose();
        _notifyIcon.Dispose();
        // Only the extracted icon is disposed, since the system fallback icon is not owned here.
        _ownedIcon?.Dispose();
    }

    private static Icon? TryLoadProgramIcon()
    {
        try
        {
            var path = Environment.ProcessPath;
            // A missing path or a failed extraction gives null, so the constructor uses the
            // application icon instead.
            return string.IsNullOrWhiteSpace(path) ? null : Icon.ExtractAssociatedIcon(path);
        }
        catch (Exception exception) when (exception is ArgumentException or System.IO.IOException)
        {
            return null;
        }
    }
}
