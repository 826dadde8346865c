/*
 * Code-behind for a rule editor window that auto-saves the editor draft after a quiet period and
 * routes every close through a save-or-discard sequence. View-model property changes restart a 650
 * ms background timer. Its tick runs AutoSaveAsync, which keeps at most one save in flight in
 * _autoSaveTask and decides afterwards whether to schedule again. The cancel button, Escape and
 * the window chrome all lead to RequestCloseAsync, which waits for pending saves and then closes,
 * saves, asks about discarding or focuses the first validation problem. _allowClose and
 * _closeRequestPending are shared by all close paths, so a close is carried out once and re-entry
 * is ignored.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.Threading.Tasks;
using System.Linq;
using ValdeNo.Presentation.ViewModels;

namespace ValdeNo.App.Wpf.SoundResponse;

/// <summary>
/// Owns the top-level response-sound editor: setup structure, focused canvases, and draft lifecycle.
/// </summary>
public partial class SoundResponseRuleEditorWindow : Window
{
    /// <summary>
    /// Quiet period between the last draft change and an auto-save; every new change restarts it.
    /// </summary>
    private static readonly TimeSpan AutoSaveDelay = TimeSpan.FromMilliseconds(650);
    /// <summary>
    /// Background priority lets input and rendering run before a tick is handled.
    /// </summary>
    private readonly DispatcherTimer _autoSaveTimer;
    /// <summary>
    /// Set once by CloseEditor; after that Window_OnClosing lets the close through and every
    /// further close or discard request returns at once.
    /// </summary>
    private bool _allowClose;
    /// <summary>
    /// True while a close or discard sequence is awaiting, so repeated Escape presses or button
    /// clicks do not start a second sequence.
    /// </summary>
    private bool _closeRequestPending;
    /// <summary>
    /// The running auto-save, kept so a concurrent caller awaits the same task instead of starting
    /// a parallel save.
    /// </summary>
    private Task<bool>? _autoSaveTask;
    /// <summary>
    /// Complete saves a never-saved rule and focuses errors on an invalid draft; Escape and
    /// WindowChrome offer the discard confirmation instead.
    /// </summary>
    private enum CloseRequestSource { Complete, WindowChrome, Escape }

    public SoundResponseRuleEditorWindow()
    {
        InitializeComponent();
        _autoSaveTimer = new DispatcherTimer(DispatcherPriority.Background) { Interval = AutoSaveDelay };
        _autoSaveTimer.Tick += AutoSaveTimer_OnTick;
    }

    private async void Window_OnLoaded(object sender, RoutedEventArgs e)
    {
        if (DataContext is not SoundResponseViewModel viewModel)
        {
            return;
        }

        // Accepting changes before subscribing sets the loaded state as the baseline before any
        // notification can schedule a save.
        viewModel.Editor?.AcceptChanges();
        viewModel.PropertyChanged += ViewModel_OnPropertyChanged;
        // A failed asset refresh is caught and ignored; the window stays open.
        try { await viewModel.RefreshAssetsAsync(); }
        catch (Exception) { }
    }

    private async void DeletePlaybackItemButton_OnClick(object sender, RoutedEventArgs e)
    {
        // Acts only when there is an asset library and the clicked element carries a playback item
        // in its Tag.
        if (DataContext is not SoundResponseViewModel { AssetLibrary: { } library } ||
            sender is not FrameworkElement { Tag: SoundResponsePlaybackLibraryItemViewModel item })
        {
            return;
        }

        try
        {
            await library.RemoveFromRuleAsync(item);
        }
        catch (Exception cause)
        {
            ReportHandlerFailure("移除响应声音失败", cause);
        }
    }

    private void ReportHandlerFailure(string operation, Exception exception)
    {
        // Without a view model the exception is dropped.
        if (DataContext is SoundResponseViewModel viewModel)
        {
            viewModel.ReportUiOperationFailure(operation, exception);
            return;
        }
    }

    private void ViewModel_OnPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only draft and save-ability changes restart the debounce; all other notifications are
        // ignored.
        if (e.PropertyName is
            nameof(SoundResponseViewModel.EditorDraft) or
            nameof(SoundResponseViewModel.CanSaveEditor))
        {
            ScheduleAutoSave();
        }
    }

    private void ScheduleAutoSave()
    {
        // Stops rather than starts when the draft cannot be saved or has nothing unsaved, so an
        // invalid draft never ticks.
        if (DataContext is not SoundResponseViewModel { CanSaveEditor: true, Editor.HasUnsavedChanges: true })
        {
            _autoSaveTimer.Stop();
            return;
        }

        // Stop then Start restarts the full interval, so continuous edits delay the save until 650
        // ms after the last change.
        _autoSaveTimer.Stop();
        _autoSaveTimer.Start();
    }

    private async void AutoSaveTimer_OnTick(object? sender, EventArgs e)
    {
        // Stopped first so no further tick fires while the save is awaited; AutoSaveAsync decides
        // afterwards whether to restart it.
        _autoSaveTimer.Stop();
        try
        {
            await AutoSaveAsync();
        }
        catch (Exception cause)
        {
            ReportHandlerFailure("自动保存响应规则失败", cause);
        }
    }

    private async Task<bool> AutoSaveAsync()
    {
        // Joins the save already in flight and returns its result.
        if (_autoSaveTask is { } pendingAutoSave)
        {
            return await pendingAutoSave;
        }

        var editor = (DataContext as SoundResponseViewModel)?.Editor;
        // Version captured before the save so a change made during the save can be detected; -1
        // means no editor.
        var attemptedEditVersion = editor?.EditVersion ?? -1;
        var saveApplied = false;
        // Stored before awaiting so any caller arriving during the save finds it.
        var autoSaveTask = _autoSaveTask = AutoSaveCoreAsync();
        try
        {
            saveApplied = await autoSaveTask;
            return saveApplied;
        }
        finally
        {
            // Clears the slot only if it still holds this task.
            if (ReferenceEquals(_autoSaveTask, autoSaveTask))
            {
                _autoSaveTask = null;
            }
            var currentEditor = (DataContext as SoundResponseViewModel)?.Editor;
            if (ShouldScheduleAutoSaveAfterAttempt(
                    saveApplied,
                    ReferenceEquals(editor, currentEditor),
                    attemptedEditVersion,
                    currentEditor?.EditVersion ?? -1))
            {
                ScheduleAutoSave();
            }
            else
            {
                _autoSaveTimer.Stop();
            }
        }
    }

    /// <summary>
    /// Reschedules when the save applied, the editor was replaced, or its version moved. Example:
    /// failed save, same editor, version 7 before and after gives false, so the timer stops and an
    /// unchanged failing draft is not retried; an edit to version 8 during the save gives true, and
    /// ScheduleAutoSave re-checks the conditions.
    /// </summary>
    internal static bool ShouldScheduleAutoSaveAfterAttempt(
        bool saveApplied,
        bool sameEditor,
        long attemptedEditVersion,
        long currentEditVersion) => saveApplied || !sameEditor || currentEditVersion != attemptedEditVersion;

    private async Task<bool> AutoSaveCoreAsync()
    {
        if (DataContext is not SoundResponseViewModel { Editor: { } before } viewModel)
        {
            return false;
        }
        // A draft with nothing unsaved counts as saved.
        if (!before.HasUnsavedChanges)
        {
            return true;
        }
        if (!viewModel.CanSaveEditor)
        {
            return false;
        }

        await viewModel.SaveEditorAsync();
        // Success means SaveEditorAsync replaced the Editor instance; if the same instance
        // remains, the save counts as not applied.
        return !ReferenceEquals(before, viewModel.Editor);
    }

    private void CloseWindowButton_OnClick(object sender, RoutedEventArgs e) => Close();

    private void ToggleMaximizeWindowButton_OnClick(object sender, RoutedEventArgs e)
    {
        if (WindowState == WindowState.Maximized)
        {
            SystemCommands.RestoreWindow(this);
            return;
        }

        SystemCommands.MaximizeWindow(this);
    }

    /// <summary>
    /// The cancel button is routed as Complete.
    /// </summary>
    private async void CancelButton_OnClick(object sender, RoutedEventArgs e) =>
        await RequestCloseWithContainmentAsync(CloseRequestSource.Complete);

    private async void Window_OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape)
        {
            return;
        }
        // Escape is always consumed; with the discard panel open it means keep editing rather than
        // close.
        e.Handled = true;
        if (DiscardConfirmationPanel.Visibility == Visibility.Visible)
        {
            HideDiscardConfirmation();
            FocusFirstValidationError();
            return;
        }

        await RequestCloseWithContainmentAsync(CloseRequestSource.Escape);
    }

    private async void Window_OnClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        // Reached only after CloseEditor set the flag; the view-model subscription is released
        // here.
        if (_allowClose)
        {
            if (DataContext is SoundResponseViewModel vm)
                vm.PropertyChanged -= ViewModel_OnPropertyChanged;
            return;
        }

        // Cancel must be set before the first await, because the Closing event reads it when the
        // handler returns; the close is then replayed through the sequence below.
        e.Cancel = true;
        await RequestCloseWithContainmentAsync(CloseRequestSource.WindowChrome);
    }

    /// <summary>
    /// Reports failures of the close sequence, since its callers are async void handlers that could
    /// not otherwise surface them.
    /// </summary>
    private async Task RequestCloseWithContainmentAsync(CloseRequestSource source)
    {
        try
        {
            await RequestCloseAsync(source);
        }
        catch (Exception cause)
        {
            ReportHandlerFailure("关闭响应规则编辑器失败", cause);
        }
    }

    private bool HasUnsavedChanges() =>
        DataContext is SoundResponseViewModel { Editor.HasUnsavedChanges: true };

    private async Task RequestCloseAsync(CloseRequestSource source)
    {
        if (_allowClose || _closeRequestPending)
        {
            return;
        }

        _closeRequestPending = true;
        try
        {
            // Waits for the running auto-save and any view-model save so the unsaved-change checks
            // below see settled state.
            _autoSaveTimer.Stop();
            if (_autoSaveTask is { } pendingAutoSave)
            {
                await pendingAutoSave;
            }

            if (DataContext is SoundResponseViewModel { IsSavePending: true } saving)
            {
                await WaitForSaveCompletionAsync(saving);
            }

            // A Complete request on a draft with nothing unsaved, no selected rule and an editor;
            // it is saved below instead of closing straight away.
            var cleanInvalidNewRule = source == CloseRequestSource.Complete &&
                                      !HasUnsavedChanges() &&
                                      DataContext is SoundResponseViewModel { SelectedRule: null, Editor: not null };
            if (!HasUnsavedChanges() && !cleanInvalidNewRule)
            {
                CloseEditor();
                return;
            }

            // Unsaveable draft: Complete focuses the first problem, the other sources show the
            // discard confirmation.
            if (DataContext is SoundResponseViewModel { CanSaveEditor: false })
            {
                if (source == CloseRequestSource.Complete)
                {
                    FocusFirstValidationError();
                    return;
                }

                ShowDiscardConfirmation();
                return;
            }

            // Save a never-saved rule explicitly and only dismiss the dialog once the save has replaced the editor.
            var saved = cleanInvalidNewRule
                ? await SaveNeverSavedRuleAsync()
                : await AutoSaveAsync();
            // Closes only when the save applied; otherwise shows the third tab and focuses the
            // general status text.
            if (saved)
            {
                CloseEditor();
                return;
            }

            EditorStepTabs.SelectedIndex = 2;
            FocusElementAfterLayout(GeneralStatusTextBlock);
        }
        finally
        {
            _closeRequestPending = false;
        }
    }

    private async Task<bool> SaveNeverSavedRuleAsync()
    {
        if (DataContext is not SoundResponseViewModel { Editor: { } before } viewModel)
        {
            return false;
        }

        await viewModel.SaveEditorAsync();
        // Unlike AutoSaveCoreAsync this skips the unsaved and save-ability checks; success again
        // means a new Editor instance.
        return !ReferenceEquals(before, viewModel.Editor);
    }

    private void ContinueEditingButton_OnClick(object sender, RoutedEventArgs e)
    {
        HideDiscardConfirmation();
        FocusFirstValidationError();
    }

    private async void DiscardInvalidChangesButton_OnClick(object sender, RoutedEventArgs e)
    {
        // Shares the guard flags with RequestCloseAsync, so a discard and a close cannot overlap.
        if (_allowClose || _closeRequestPending)
        {
            return;
        }

        _closeRequestPending = true;
        try
        {
            _autoSaveTimer.Stop();
            if (_autoSaveTask is { } pendingAutoSave)
            {
                await pendingAutoSave;
            }

            if (DataContext is not SoundResponseViewModel viewModel)
            {
                HideDiscardConfirmation();
                return;
            }

            if (viewModel.IsSavePending)
            {
                await WaitForSaveCompletionAsync(viewModel);
            }

            // Closes only when the view model reports the discard succeeded; otherwise returns to
            // editing at the first error.
            if (await viewModel.DiscardEditorChangesAsync())
            {
                CloseEditor();
                return;
            }

            HideDiscardConfirmation();
            FocusFirstValidationError();
        }
        catch (Exception cause)
        {
            ReportHandlerFailure("放弃响应规则修改失败", cause);
        }
        finally
        {
            _closeRequestPending = false;
        }
    }

    private void ShowDiscardConfirmation()
    {
        // The confirmation takes the status panel's place, and focus lands on the keep-editing
        // button.
        EditorStatusPanel.Visibility = Visibility.Collapsed;
        DiscardConfirmationPanel.Visibility = Visibility.Visible;
        FocusElementAfterLayout(ContinueEditingButton);
    }

    private void HideDiscardConfirmation()
    {
        DiscardConfirmationPanel.Visibility = Visibility.Collapsed;
        EditorStatusPanel.Visibility = Visibility.Visible;
    }

    private void FocusFirstValidationError()
    {
        HideDiscardConfirmation();
        if (DataContext is not SoundResponseViewModel { Editor: { } editor } viewModel)
        {
            FocusElementAfterLayout(ValidationStatusTextBlock);
            return;
        }

        // Keywords in the joined validation and status text choose a tab and control. Groups are
        // tested in order and the first match wins: a message containing "dBA" and no
        // earlier-group keyword selects tab 0 and the threshold box, and text matching no group
        // focuses the rule name.
        var message = $"{editor.ValidationText} {viewModel.StatusText}";
        FrameworkElement target;
        if (ContainsAny(message, "声音种类", "声音类型", "声音分类", "原始标签", "模型"))
        {
            EditorStepTabs.SelectedIndex = 1;
            target = AvailableCategoriesList;
        }
        else if (ContainsAny(message, "响应声音", "播放音频", "播放库", "音频", "文件",
                 "输出端点", "播放设备"))
        {
            EditorStepTabs.SelectedIndex = 2;
            target = ImportAssetButton;
        }
        else if (ContainsAny(message, "次数", "统计窗口", "发生"))
        {
            EditorStepTabs.SelectedIndex = 0;
            target = OccurrenceCountTextBox;
        }
        else if (ContainsAny(message, "dBA", "分贝", "声级", "中心"))
        {
            EditorStepTabs.SelectedIndex = 0;
            target = ResponseThresholdTextBox;
        }
        else
        {
            EditorStepTabs.SelectedIndex = 0;
            target = RuleNameTextBox;
        }

        FocusElementAfterLayout(target);
    }

    /// <summary>
    /// Ordinal, case-insensitive substring match against each candidate.
    /// </summary>
    private static bool ContainsAny(string value, params string[] candidates) =>
        candidates.Any(candidate => value.Contains(candidate, StringComparison.OrdinalIgnoreCase));

    private void FocusElementAfterLayout(FrameworkElement target)
    {
        // Queued at Input priority so a tab switch made just before can lay out the target before
        // it is scrolled into view and focused.
        Dispatcher.BeginInvoke(DispatcherPriority.Input, () =>
        {
            target.BringIntoView();
            target.Focus();
            Keyboard.Focus(target);
        });
    }

    private static Task WaitForSaveCompletionAsync(SoundResponseViewModel viewModel)
    {
        if (!viewModel.IsSavePending)
        {
            return Task.CompletedTask;
        }
        // Asynchronous continuations keep the awaiting close logic from running inside the
        // PropertyChanged raise.
        var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // The handler removes itself once IsSavePending turns false.
        System.ComponentModel.PropertyChangedEventHandler handler = null!;
        handler = (_, args) =>
        {
            if (args.PropertyName != nameof(SoundResponseViewModel.IsSavePending) || viewModel.IsSavePending)
            {
                return;
            }
            viewModel.PropertyChanged -= handler;
            completion.TrySetResult();
        };
        viewModel.PropertyChanged += handler;
        // Re-checked after subscribing: a save finishing between the first check and the
        // subscription would leave no notification to wait for.
        if (!viewModel.IsSavePending)
        {
            viewModel.PropertyChanged -= handler;
            completion.TrySetResult();
        }
        return completion.Task;
    }

    private void NestedList_OnPreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        // The inner viewer is the first ScrollViewer found depth-first below the sender, the outer
        // one the nearest above it; if either is missing, default handling applies.
        if (sender is not DependencyObject start ||
            FindVisualDescendant<ScrollViewer>(start) is not { } nestedScrollViewer ||
            FindVisualAncestor<ScrollViewer>(start) is not { } outerScrollViewer)
        {
            return;
        }

        // Forwards only wheel-up at the top or wheel-down at the bottom; elsewhere the inner list
        // scrolls normally.
        var atTopBoundary = e.Delta > 0 && nestedScrollViewer.VerticalOffset <= 0;
        var atBottomBoundary = e.Delta < 0 && nestedScrollViewer.VerticalOffset >= nestedScrollViewer.ScrollableHeight;
        if (!atTopBoundary && !atBottomBoundary)
        {
            return;
        }

        // The original event is marked handled and a copy is raised on the outer viewer, so the
        // page keeps scrolling past the list's edge.
        e.Handled = true;
        var forwarded = new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta)
        {
            RoutedEvent = MouseWheelEvent,
            Source = sender
        };
        outerScrollViewer.RaiseEvent(forwarded);
    }

    private static T? FindVisualAncestor<T>(DependencyObject start) where T : DependencyObject
    {
        for (var current = VisualTreeHelper.GetParent(start);
             current is not null;
             current = VisualTreeHelper.GetParent(current))
        {
            if (current is T match)
            {
                return match;
            }
        }

        return null;
    }

    /// <summary>
    /// Depth-first in child order; the root itself is never returned.
    /// </summary>
    private static T? FindVisualDescendant<T>(DependencyObject root) where T : DependencyObject
    {
        var count = VisualTreeHelper.GetChildrenCount(root);
        for (var index = 0; index < count; index++)
        {
            var child = VisualTreeHelper.GetChild(root, index);
            if (child is T match)
            {
                return match;
            }

            if (FindVisualDescendant<T>(child) is { } descendant)
            {
                return descendant;
            }
        }

        return null;
    }

    private void CloseEditor()
    {
        // A second call does nothing, so racing close paths cannot queue two dialog results.
        if (_allowClose)
            return;

        _allowClose = true;
        _autoSaveTimer.Stop();
        // DialogResult is set later on the dispatcher; when that closes the window,
        // Window_OnClosing lets it through because _allowClose is already true. Skipped when the
        // window is no longer visible.
        Dispatcher.BeginInvoke(DispatcherPriority.Normal, () =>
        {
            if (IsVisible)
                DialogResult = true;
        });
    }
}
