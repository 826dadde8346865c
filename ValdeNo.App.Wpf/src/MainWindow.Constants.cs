/*
 * Holds the window's shared settings and a few small helpers: fixed timeouts and refresh
 * intervals, page paddings, a storage-location dependency property, version strings, and theme
 * resource keys. The version texts are computed once, when the type is first used, and shared by
 * every window. The helpers check monitoring state order, report a failed count save through the
 * view model, and fade out the toast, and two nested records carry close results and remembered
 * sound types.
 */
using Microsoft.Win32;
using System;
using System.Collections.Immutable;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Threading.Channels;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using ValdeNo.Application.Runtime.Monitoring;
using ValdeNo.Core.Audio;
using ValdeNo.Presentation.ViewModels;

namespace ValdeNo.App.Wpf
{
    /// <summary>
    /// Presents the sound-evidence-first monitor and history workspace.
    /// </summary>
    public partial class MainWindow
    {
        private static readonly TimeSpan HighNoiseRecordStartReadinessTimeout = TimeSpan.FromSeconds(5);
        private static readonly TimeSpan TodaySummaryRefreshInterval = TimeSpan.FromSeconds(30);

        /// <summary>
        /// One static object, so any lock taken on it is shared by every MainWindow instance in the
        /// process, not just one window.
        /// </summary>
        private static readonly object RememberedSoundTypesFileGate = new();

        private static readonly Thickness MonitoringPagePadding = new(24, 18, 24, 18);
        /// <summary>
        /// Same sides as MonitoringPagePadding but with 10 instead of 18 at top and bottom, for the
        /// compact page layout.
        /// </summary>
        private static readonly Thickness MonitoringPageCompactPadding = new(24, 10, 24, 10);

        /// <summary>
        /// The default in PropertyMetadata is created once when the type loads and shared by every
        /// window that never sets the property, so it shows an unavailable state until a real one
        /// is assigned.
        /// </summary>
        public static readonly DependencyProperty StorageLocationStateProperty =
            DependencyProperty.Register(nameof(StorageLocationState), typeof(ValdeNo.App.Wpf.Presentation.StorageLocationPresentationState), typeof(MainWindow),
                new PropertyMetadata(ValdeNo.App.Wpf.Presentation.StorageLocationPresentationState.CreateUnavailable("此窗口没有本机存储位置控制通路。")));

        private static readonly TimeSpan AutoUpdateDelay = TimeSpan.FromSeconds(3);

        public static string DisplayVersion { get; } = ResolveDisplayVersion();
        internal static string InternalVersion { get; } = ResolveInternalVersion();
        /// <summary>
        /// Static auto-property initializers run in the order they appear, so DisplayVersion is
        /// already set here; TrimStart strips every leading 'V', so "V1.2" becomes "1.2" and a
        /// value with no leading V stays the same.
        /// </summary>
        internal static string AboutVersionText { get; } = $"版本 {DisplayVersion.TrimStart('V')}（{ResolveReleaseDate()}）";
        internal static string AboutVersionShortText { get; } = $"版本 {DisplayVersion.TrimStart('V')}";

        private static readonly TimeSpan SoundResponseInitializationTimeout = TimeSpan.FromSeconds(10);

        private static readonly TimeSpan HealthyCapturePrimaryPromotionDelay = TimeSpan.FromSeconds(5);

        /// <summary>
        /// Resource key names kept in one static array shared by all windows, so changing an entry
        /// changes it everywhere.
        /// </summary>
        private static readonly string[] LanlemexHighContrastOverrideKeys =
        [
            "CanvasBrush",
            "AppBackgroundBrush",
            "SurfaceBrush",
            "SurfaceRaisedBrush",
            "LineBrush",
            "LineStrongBrush",
            "TextPrimaryBrush",
            "TextMutedBrush",
            "TextDisabledBrush",
            "AccentBrush",
            "AccentMutedBrush",
            "AccentSoftBrush",
            "AccentStrongBrush",
            "AccentHoverBrush",
            "AccentPressedBrush",
            "PrimaryForegroundBrush",
            "OnAccentBrush",
            "PrimaryHoverBrush",
            "PrimaryPressedBrush",
            "SelectionBrush",
            "DangerSoftBrush",
            "DangerHoverBrush",
            "DangerPressedBrush",
            "WarningBrush",
            "DangerBrush",
            "SuccessBrush",
            "SuccessSoftBrush",
            "ChromeForegroundBrush",
            "ChromeMutedForegroundBrush",
            "ChromeHoverBrush",
            "ChromePressedBrush",
            "ChromePillBackgroundBrush",
            "ChromePillBorderBrush",
            "ChromePillHoverBackgroundBrush",
            "ChromePillHoverBorderBrush",
            "ChromePillPressedBackgroundBrush",
            "ChromePillPressedBorderBrush",
            "TitleBarGradientBrush",
            "BrandGradientBrush",
        ];

        /// <summary>
        /// Returns true when the actual state has not yet progressed past the expected one. The
        /// runtime has no separate starting state (a start goes straight to Monitoring): when
        /// Monitoring is expected, both Stopped and Monitoring qualify; for any other expected
        /// state, only Stopped does.
        /// </summary>
        internal static bool IsStateAtOrBeforeExpected(MonitoringRuntimeState actual, MonitoringRuntimeState expected)
        {
            return expected == MonitoringRuntimeState.Monitoring
                ? actual is MonitoringRuntimeState.Stopped or MonitoringRuntimeState.Monitoring
                : actual == MonitoringRuntimeState.Stopped;
        }

        /// <summary>
        /// Reports the failed high-noise count save only through the view model's operational
        /// failure path and does not retry.
        /// </summary>
        private void ReportHighNoiseCountRetryBufferUnavailable()
        {
            _viewModel.ReportOperationalFailure("高噪计数重试缓冲已满或已关闭，本次计数未能保存；请检查存储位置和可用空间。");
        }

        private void LanlemexToastTimer_OnTick(object sender, EventArgs e)
        {
            // Stopping the timer first makes each tick hide the toast once instead of repeating;
            // the null check skips this when no timer exists.
            _lanlemexToastTimer?.Stop();
            var hide = new System.Windows.Media.Animation.DoubleAnimation(0, ValdeNo.App.Wpf.Theme.LanlemexMotion.DialogOut)
            { EasingFunction = ValdeNo.App.Wpf.Theme.LanlemexMotion.Exit };
            hide.Completed += (_, _) =>
            {
                // Collapses only if opacity actually reached about zero, so a toast that a newer
                // animation has since shown again stays visible.
                if (LanlemexToast.Opacity <= 0.01)
                    LanlemexToast.Visibility = Visibility.Collapsed;
            };
            // BeginAnimation replaces any opacity animation already running on the toast by
            // default, so the fade starts from its current opacity.
            LanlemexToast.BeginAnimation(UIElement.OpacityProperty, hide);
        }

        /// <summary>
        /// Captures the complete primary and secondary close outcomes.
        /// </summary>
        private sealed record CaptureRuntimeCloseFanOutResult(
            MonitoringRuntimeResult PrimaryResult,
            MonitoringChannelFleetOperationResult SecondaryResult,
            Exception? PrimaryFailure,
            Exception? SecondaryFailure);

        private sealed partial record RememberedSoundType(Guid Id, string Type);
    }
}
