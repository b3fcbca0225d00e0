/*
 * Runs the main window's operation banner, sizes the bottom log panel and the device explorer
 * column, and routes device tree input. A caller passes an async action to
 * ShowCancelableOperationAsync. That method resets the banner and starts a 200 ms dispatcher timer
 * that blends view-model progress with time-based simulated progress. When the action settles, the
 * banner shows a cancel, failure or success state. Shared fields (the running flag, cancellation
 * source, close completion source and session id) connect the action button, the timer and the
 * delayed auto-hide, so their order of updates matters.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using TorveNia.Models;
using Windows.UI;
using Windows.System;

namespace TorveNia;

public sealed partial class MainWindow
{
    /// <summary>
    /// Runs the action under the banner and returns once the action has settled; when a failure is
    /// shown, it returns only after the user closes it. simulatedDuration sets how fast the timer's
    /// simulated progress climbs toward its 95% cap.
    /// </summary>
    public async Task ShowCancelableOperationAsync(
        string title,
        string statusText,
        Func<CancellationToken, Task> action,
        TimeSpan simulatedDuration)
    {
        // If any banner element is unavailable, the action runs with no banner and
        // CancellationToken.None, so nothing in the UI can cancel it.
        if (OperationBannerHost is null
            || OperationBannerStatusTextBlock is null
            || OperationBannerDetailTextBlock is null
            || OperationBannerProgressBar is null
            || OperationBannerProgressTextBlock is null
            || OperationBannerActionButton is null
            || OperationBannerResultIcon is null
            || OperationBannerDeviceImageHost is null)
        {
            await action(CancellationToken.None);
            return;
        }

        // A run in progress owns the banner and its token, so a second start while it runs is
        // ignored; the view model, busy with the first, would skip its action anyway.
        if (_operationBannerIsRunning)
        {
            return;
        }

        // Per-run state is rebuilt here. Incrementing the session id lets an auto-hide still
        // pending from an earlier success see that it is stale and leave this banner alone.
        _operationBannerCloseTaskSource = new TaskCompletionSource<bool>();
        _operationBannerCancellationTokenSource = new CancellationTokenSource();
        _operationBannerIsRunning = true;
        _operationBannerCancellationRequested = false;
        _operationBannerFailureDisplayed = false;
        _operationBannerStartedAt = DateTimeOffset.Now;
        _operationBannerSimulatedDuration = simulatedDuration;
        _operationBannerSessionId++;
        int bannerSessionId = _operationBannerSessionId;
        // Puts every part back into the in-progress layout, because the previous run may have
        // ended in the failure or success layout.
        OperationBannerStatusTextBlock.Text = statusText;
        OperationBannerDetailTextBlock.Text = string.Empty;
        OperationBannerDetailTextBlock.Visibility = Visibility.Collapsed;
        OperationBannerResultIcon.Visibility = Visibility.Collapsed;
        OperationBannerDeviceImageHost.Visibility = ViewModel.SelectedDeviceFamilyImageVisibility;
        OperationBannerProgressBar.Visibility = Visibility.Visible;
        OperationBannerProgressBar.Value = 0;
        OperationBannerProgressTextBlock.Visibility = Visibility.Visible;
        OperationBannerProgressTextBlock.Text = "0%";
        OperationBannerActionButton.Content = Ui.Cancel;
        OperationBannerActionButton.Visibility = Visibility.Visible;
        OperationBannerHost.Visibility = Visibility.Visible;
        PlayOperationBannerAnimation(isOpening: true);
        UpdateProgressBarVisibility();

        // The timer starts before the action is awaited so the bar moves while it runs; its ticks
        // stop doing anything once the running flag is cleared.
        StartOperationBannerTimer();
        try
        {
            // Cancellation through the token surfaces as OperationCanceledException and is
            // swallowed here; any other exception runs the finally block and then propagates to
            // the caller.
            await action(_operationBannerCancellationTokenSource.Token);
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            // Cleared first so that from here on the action button acts as Close rather than
            // Cancel, and timer ticks no longer write progress.
            _operationBannerIsRunning = false;
            StopOperationBannerTimer();
            // A cancel from the button takes priority over everything else. Failure is detected
            // from the view model's LastBusyFailureMessage being non-blank, not from an exception.
            if (_operationBannerCancellationRequested)
            {
                HideOperationBanner();
            }
            else if (!string.IsNullOrWhiteSpace(ViewModel.LastBusyFailureMessage))
            {
                // Failure layout: result icon with the failure brush, the message as detail,
                // progress hidden and the button relabelled Close. The flag makes the method wait
                // below and makes a pending auto-hide skip.
                OperationBannerResultIcon.Visibility = Visibility.Visible;
                OperationBannerDeviceImageHost.Visibility = Visibility.Collapsed;
                OperationBannerStatusTextBlock.Text = Ui.DallasBatchFailed;
                OperationBannerResultIcon.Foreground = new SolidColorBrush(Color.FromArgb(255, 196, 43, 28));
                OperationBannerDetailTextBlock.Text = ViewModel.LastBusyFailureMessage ?? Ui.RemoteServerResponseTimeout;
                OperationBannerDetailTextBlock.Visibility = Visibility.Visible;
                OperationBannerProgressBar.Visibility = Visibility.Collapsed;
                OperationBannerProgressTextBlock.Visibility = Visibility.Collapsed;
                OperationBannerActionButton.Content = Ui.Close;
                _operationBannerFailureDisplayed = true;
            }
            else
            {
                // Success layout hides the action button, so the banner cannot be closed by hand
                // and relies on the auto-hide.
                OperationBannerResultIcon.Visibility = Visibility.Visible;
                OperationBannerDeviceImageHost.Visibility = Visibility.Collapsed;
                OperationBannerResultIcon.Foreground = new SolidColorBrush(Color.FromArgb(255, 16, 124, 16));
                OperationBannerStatusTextBlock.Text = Ui.DallasBatchSuccess;
                OperationBannerDetailTextBlock.Text = string.Empty;
                OperationBannerDetailTextBlock.Visibility = Visibility.Collapsed;
                OperationBannerProgressBar.Visibility = Visibility.Collapsed;
                OperationBannerProgressTextBlock.Visibility = Visibility.Collapsed;
                OperationBannerActionButton.Visibility = Visibility.Collapsed;
                // Fire-and-forget; it carries the session id captured at the start of this run, so
                // a later run invalidates it.
                _ = AutoHideOperationBannerAfterSuccessAsync(bannerSessionId);
            }
        }

        // Only a displayed failure blocks here. The button handler completes this source when no
        // run is active. Example: failure shown, user clicks Close, TrySetResult(true) fires, the
        // await returns and cleanup follows.
        if (_operationBannerFailureDisplayed && _operationBannerCloseTaskSource is not null)
        {
            await _operationBannerCloseTaskSource.Task;
        }

        // Fields are cleared after the run so later button clicks find null and skip both cancel
        // and completion.
        _operationBannerCancellationTokenSource?.Dispose();
        _operationBannerCancellationTokenSource = null;
        _operationBannerCloseTaskSource = null;
        _operationBannerCancellationRequested = false;
    }

    /// <summary>
    /// One button serves two roles, chosen by the running flag. While running it is Cancel: it sets
    /// the flag before hiding and cancelling so the finally block takes the cancel path. Otherwise
    /// it is Close: it hides and releases the awaiting ShowCancelableOperationAsync.
    /// </summary>
    private void OperationBannerActionButton_Click(object sender, RoutedEventArgs e)
    {
        if (_operationBannerIsRunning)
        {
            _operationBannerCancellationRequested = true;
            HideOperationBanner();
            _operationBannerCancellationTokenSource?.Cancel();
            return;
        }

        HideOperationBanner();
        _operationBannerCloseTaskSource?.TrySetResult(true);
    }

    /// <summary>
    /// Creates one timer lazily and reuses it across runs. Removing the handler before adding it
    /// keeps a single subscription even if the timer is started twice.
    /// </summary>
    private void StartOperationBannerTimer()
    {
        _operationBannerTimer ??= DispatcherQueue.CreateTimer();
        _operationBannerTimer.Interval = TimeSpan.FromMilliseconds(200);
        _operationBannerTimer.Tick -= OperationBannerTimer_Tick;
        _operationBannerTimer.Tick += OperationBannerTimer_Tick;
        _operationBannerTimer.Start();
    }

    /// <summary>
    /// Does nothing if the timer was never created; detaching the handler matches the
    /// remove-then-add in StartOperationBannerTimer.
    /// </summary>
    private void StopOperationBannerTimer()
    {
        if (_operationBannerTimer is null)
        {
            return;
        }

        _operationBannerTimer.Stop();
        _operationBannerTimer.Tick -= OperationBannerTimer_Tick;
    }

    /// <summary>
    /// Simulated progress is elapsed time divided by the duration, times 95, capped at 95, so only
    /// real progress can reach 100. Real progress overrides it only when larger and above zero.
    /// Example: duration 18 s, 9 s elapsed gives 47.5; with ViewModel.Progress at 30 the bar shows
    /// 47.5 and the text shows "48%". A zero or negative duration gives 0.
    /// </summary>
    private void OperationBannerTimer_Tick(object? sender, object e)
    {
        if (!_operationBannerIsRunning || OperationBannerProgressBar is null || OperationBannerProgressTextBlock is null)
        {
            return;
        }

        double actualProgress = Math.Clamp(ViewModel.Progress, 0, 100);
        double simulatedProgress = _operationBannerSimulatedDuration <= TimeSpan.Zero
            ? 0
            : Math.Min(95, (DateTimeOffset.Now - _operationBannerStartedAt).TotalMilliseconds / _operationBannerSimulatedDuration.TotalMilliseconds * 95);
        double displayedProgress = actualProgress > 0 ? Math.Max(actualProgress, simulatedProgress) : simulatedProgress;

        OperationBannerProgressBar.Value = displayedProgress;
        OperationBannerProgressTextBlock.Text = $"{Math.Round(displayedProgress):0}%";
    }

    /// <summary>
    /// The reset to the in-progress layout happens in the animation's completion callback, after
    /// the fade, so the content does not change while it is still visible. Each element is
    /// null-checked because the callback may run later.
    /// </summary>
    private void HideOperationBanner()
    {
        StopOperationBannerTimer();
        PlayOperationBannerAnimation(isOpening: false, onCompleted: () =>
        {
            if (OperationBannerHost is not null)
            {
                OperationBannerHost.Visibility = Visibility.Collapsed;
            }
            if (OperationBannerDetailTextBlock is not null)
            {
                OperationBannerDetailTextBlock.Text = string.Empty;
                OperationBannerDetailTextBlock.Visibility = Visibility.Collapsed;
            }
            if (OperationBannerResultIcon is not null)
            {
                OperationBannerResultIcon.Visibility = Visibility.Collapsed;
            }
            if (OperationBannerDeviceImageHost is not null)
            {
                OperationBannerDeviceImageHost.Visibility = ViewModel.SelectedDeviceFamilyImageVisibility;
            }
            if (OperationBannerProgressBar is not null)
            {
                OperationBannerProgressBar.Visibility = Visibility.Visible;
                OperationBannerProgressBar.Value = 0;
            }
            if (OperationBannerProgressTextBlock is not null)
            {
                OperationBannerProgressTextBlock.Visibility = Visibility.Visible;
                OperationBannerProgressTextBlock.Text = "0%";
            }
            if (OperationBannerActionButton is not null)
            {
                OperationBannerActionButton.Content = Ui.Cancel;
                OperationBannerActionButton.Visibility = Visibility.Visible;
            }
            // Clearing the failure flag here means an auto-hide arriving after a manual close sees
            // no failure and may hide again.
            _operationBannerFailureDisplayed = false;
            UpdateProgressBarVisibility();
        });
    }

    /// <summary>
    /// After two seconds, the check and the hide run through the window's dispatcher queue. The
    /// hide is skipped if a newer session has started, a run is active, or a failure is on screen.
    /// The completion source makes this task finish only after the queued callback has run.
    /// </summary>
    private async Task AutoHideOperationBannerAfterSuccessAsync(int bannerSessionId)
    {
        await Task.Delay(TimeSpan.FromSeconds(2));
        TaskCompletionSource<bool> completion = new TaskCompletionSource<bool>();
        DispatcherQueue.TryEnqueue(() =>
        {
            if (bannerSessionId != _operationBannerSessionId || _operationBannerIsRunning || _operationBannerFailureDisplayed)
            {
                completion.TrySetResult(true);
                return;
            }

            HideOperationBanner();
            completion.TrySetResult(true);
        });
        await completion.Task;
    }

    /// <summary>
    /// Slides between -18 and 0 over 170 ms with a cubic ease and fades over 150 ms. If the host or
    /// its transform is missing, the callback runs at once so the reset in HideOperationBanner
    /// still happens.
    /// </summary>
    private void PlayOperationBannerAnimation(bool isOpening, Action? onCompleted = null)
    {
        if (OperationBannerHost is null || OperationBannerHostTransform is null)
        {
            onCompleted?.Invoke();
            return;
        }

        if (isOpening)
        {
            // Opening sets the starting values before the storyboard begins, so the banner does
            // not briefly appear at full opacity in its final place.
            OperationBannerHost.Opacity = 0;
            OperationBannerHostTransform.Y = -18;
        }

        DoubleAnimation slideAnimation = new DoubleAnimation
        {
            Duration = new Duration(TimeSpan.FromMilliseconds(170)),
            From = isOpening ? -18 : 0,
            To = isOpening ? 0 : -18,
            EnableDependentAnimation = true,
            EasingFunction = new CubicEase
            {
                EasingMode = isOpening ? EasingMode.EaseOut : EasingMode.EaseIn
            }
        };
        Storyboard.SetTarget(slideAnimation, OperationBannerHostTransform);
        Storyboard.SetTargetProperty(slideAnimation, "Y");

        DoubleAnimation fadeAnimation = new DoubleAnimation
        {
            Duration = new Duration(TimeSpan.FromMilliseconds(150)),
            From = isOpening ? 0 : 1,
            To = isOpening ? 1 : 0
        };
        Storyboard.SetTarget(fadeAnimation, OperationBannerHost);
        Storyboard.SetTargetProperty(fadeAnimation, "Opacity");

        Storyboard storyboard = new Storyboard();
        storyboard.Children.Add(slideAnimation);
        storyboard.Children.Add(fadeAnimation);
        if (onCompleted is not null)
        {
            // The callback is attached only when given, and fires once when the whole storyboard
            // ends, meaning after the longer 170 ms slide.
            storyboard.Completed += (_, _) => onCompleted();
        }
        storyboard.Begin();
    }

    private void BottomLogToggleButton_Checked(object sender, RoutedEventArgs e)
    {
        SetBottomLogVisibility(true);
    }

    private void BottomLogToggleButton_Unchecked(object sender, RoutedEventArgs e)
    {
        SetBottomLogVisibility(false);
    }

    /// <summary>
    /// The toggle is shown only while the log UI is unlocked. Locking unchecks it and collapses the
    /// panel; the direct call also covers a toggle that was already unchecked.
    /// </summary>
    private void UpdateBottomLogUiAvailability()
    {
        if (BottomLogToggleButton is null)
        {
            return;
        }

        BottomLogToggleButton.Visibility = _isBottomLogUiUnlocked
            ? Visibility.Visible
            : Visibility.Collapsed;
        if (!_isBottomLogUiUnlocked)
        {
            BottomLogToggleButton.IsChecked = false;
            SetBottomLogVisibility(false);
        }
    }

    /// <summary>
    /// Unchecks the toggle as well as hiding, so the toggle state stays in step with the panel.
    /// </summary>
    private void BottomLogView_CloseRequested(object sender, RoutedEventArgs e)
    {
        if (BottomLogToggleButton is not null)
        {
            BottomLogToggleButton.IsChecked = false;
        }
        SetBottomLogVisibility(false);
    }

    /// <summary>
    /// Visibility is expressed through row heights: the splitter row is 6 px when shown and 0 when
    /// hidden. Hiding sets the log row to 0, so every later show restores DefaultBottomLogHeight
    /// rather than a dragged height.
    /// </summary>
    private void SetBottomLogVisibility(bool isVisible)
    {
        if (BottomLogPanel is null
            || BottomLogSplitterHost is null
            || BottomLogRow is null
            || BottomLogSplitterRow is null)
        {
            return;
        }

        BottomLogPanel.Visibility = isVisible ? Visibility.Visible : Visibility.Collapsed;
        BottomLogSplitterHost.Visibility = isVisible ? Visibility.Visible : Visibility.Collapsed;
        BottomLogSplitterRow.Height = isVisible ? new GridLength(6) : new GridLength(0);

        if (!isVisible)
        {
            BottomLogRow.Height = new GridLength(0);
            return;
        }

        if (BottomLogRow.Height.Value <= 0)
        {
            BottomLogRow.Height = new GridLength(DefaultBottomLogHeight);
        }
    }

    /// <summary>
    /// The log sits below the splitter, so dragging down (positive VerticalChange) shrinks it. The
    /// maximum leaves 180 px plus the splitter row for content above. Example: viewport 700 and
    /// splitter 6 give a maximum of 514; from 200, a drag of -50 yields 250.
    /// </summary>
    private void BottomLogSplitter_DragDelta(object sender, DragDeltaEventArgs e)
    {
        if (BottomLogRow is null || PrimaryContentRow is null || BottomLogPanel is null)
        {
            return;
        }

        if (BottomLogPanel.Visibility != Visibility.Visible)
        {
            return;
        }

        // The panel's parent is measured as the viewport; before layout its height is 0 and the
        // drag is ignored.
        FrameworkElement? viewport = BottomLogPanel.Parent as FrameworkElement;
        double viewportHeight = viewport?.ActualHeight ?? 0;
        if (viewportHeight <= 0)
        {
            return;
        }

        double currentHeight = BottomLogRow.Height.Value;
        if (double.IsNaN(currentHeight) || currentHeight <= 0)
        {
            currentHeight = DefaultBottomLogHeight;
        }

        // Math.Max keeps the maximum at or above the minimum, which Math.Clamp requires when the
        // viewport is small.
        double maximumHeight = Math.Max(
            MinimumBottomLogHeight,
            viewportHeight - 180 - BottomLogSplitterRow.Height.Value);
        double newHeight = Math.Clamp(currentHeight - e.VerticalChange, MinimumBottomLogHeight, maximumHeight);
        BottomLogRow.Height = new GridLength(newHeight);
    }

    private void BottomLogSplitter_PointerEntered(object sender, PointerRoutedEventArgs e)
    {
        SetSplitterHighlight(BottomLogSplitterLine, true);
    }

    private void BottomLogSplitter_PointerExited(object sender, PointerRoutedEventArgs e)
    {
        SetSplitterHighlight(BottomLogSplitterLine, false);
    }

    private void BottomLogSplitter_DragStarted(object sender, DragStartedEventArgs e)
    {
        SetSplitterHighlight(BottomLogSplitterLine, true);
    }

    private void BottomLogSplitter_DragCompleted(object sender, DragCompletedEventArgs e)
    {
        SetSplitterHighlight(BottomLogSplitterLine, false);
    }

    /// <summary>
    /// Dragging right widens the column. The width stays between 180 and the smaller of
    /// MaximumDeviceExplorerWidth and the grid width minus MinimumApplicationContentWidth. That
    /// second limit never drops below 180, and it falls back to the fixed maximum before the grid
    /// is laid out.
    /// </summary>
    private void DeviceExplorerSplitter_DragDelta(object sender, DragDeltaEventArgs e)
    {
        if (DeviceExplorerColumn is null || MainContentGrid is null)
        {
            return;
        }

        double currentWidth = DeviceExplorerColumn.Width.Value;
        if (double.IsNaN(currentWidth) || currentWidth <= 0)
        {
            currentWidth = 230;
        }

        double availableWidth = MainContentGrid.ActualWidth;
        double maximumByContentWidth = availableWidth > 0
            ? Math.Max(180, availableWidth - MinimumApplicationContentWidth)
            : MaximumDeviceExplorerWidth;
        double maximumWidth = Math.Min(MaximumDeviceExplorerWidth, maximumByContentWidth);
        double newWidth = Math.Clamp(currentWidth + e.HorizontalChange, 180, maximumWidth);
        DeviceExplorerColumn.Width = new GridLength(newWidth);
    }

    private void DeviceExplorerSplitter_PointerEntered(object sender, PointerRoutedEventArgs e)
    {
        SetSplitterHighlight(DeviceExplorerSplitterLine, true);
    }

    private void DeviceExplorerSplitter_PointerExited(object sender, PointerRoutedEventArgs e)
    {
        SetSplitterHighlight(DeviceExplorerSplitterLine, false);
    }

    private void DeviceExplorerSplitter_DragStarted(object sender, DragStartedEventArgs e)
    {
        SetSplitterHighlight(DeviceExplorerSplitterLine, true);
    }

    private void DeviceExplorerSplitter_DragCompleted(object sender, DragCompletedEventArgs e)
    {
        SetSplitterHighlight(DeviceExplorerSplitterLine, false);
    }

    /// <summary>
    /// Highlighted lines use full opacity and the accent brush; otherwise 0.65 and the card stroke
    /// brush. If the resource is missing or is not a Brush, the background is left as it was.
    /// </summary>
    private static void SetSplitterHighlight(Border splitterLine, bool isHighlighted)
    {
        splitterLine.Opacity = isHighlighted ? 1 : 0.65;
        string resourceKey = isHighlighted ? "AccentFillColorDefaultBrush" : "CardStrokeColorDefaultBrush";
        if (Application.Current.Resources.TryGetValue(resourceKey, out var matchingResource)
            && matchingResource is Brush brush)
        {
            splitterLine.Background = brush;
        }
    }

    /// <summary>
    /// Changes raised while _isRebuildingDeviceTree is set are ignored. The item may arrive
    /// directly or wrapped in a TreeViewNode. The last added item is preferred, falling back to the
    /// tree's SelectedItem.
    /// </summary>
    private async void DeviceTreeView_SelectionChanged(TreeView sender, TreeViewSelectionChangedEventArgs args)
    {
        if (_isRebuildingDeviceTree)
        {
            return;
        }

        DeviceTreeItem? item = (args.AddedItems.LastOrDefault() ?? sender.SelectedItem) switch
        {
            DeviceTreeItem directItem => directItem,
            TreeViewNode node => node.Content as DeviceTreeItem,
            _ => null
        };
        await SelectTreeItemAsync(item);
        UpdateSelectedDeviceSelectionState();
    }

    /// <summary>
    /// Invoking only selects the item; the connection-specific action runs on double-tap or Enter.
    /// </summary>
    private async void DeviceTreeView_ItemInvoked(TreeView sender, TreeViewItemInvokedEventArgs args)
    {
        DeviceTreeItem? item = args.InvokedItem switch
        {
            DeviceTreeItem directItem => directItem,
            TreeViewNode node => node.Content as DeviceTreeItem,
            _ => null
        };
        await SelectTreeItemAsync(item);
    }

    private async void DeviceTreeView_DoubleTapped(object sender, DoubleTappedRoutedEventArgs e)
    {
        // Marked handled before the await, while routing is still in progress, so the tap stops at
        // this handler.
        e.Handled = true;
        DeviceTreeItem? item = CurrentDeviceTreeView.SelectedItem switch
        {
            DeviceTreeItem directItem => directItem,
            TreeViewNode node => node.Content as DeviceTreeItem,
            _ => null
        };
        await ExecuteTreeItemActionAsync(item);
    }

    private async void DeviceTreeItemHost_DoubleTapped(object sender, DoubleTappedRoutedEventArgs e)
    {
        e.Handled = true;
        // Resolves the item from the tapped element's DataContext rather than from the tree's
        // selection.
        DeviceTreeItem? item = (sender as FrameworkElement)?.DataContext switch
        {
            DeviceTreeItem directItem => directItem,
            TreeViewNode node => node.Content as DeviceTreeItem,
            _ => null
        };
        await ExecuteTreeItemActionAsync(item);
    }

    /// <summary>
    /// Items without a Device do nothing. The item is selected first, then local serial or USB
    /// devices refresh all local data, and remote servers read the currently selected tab; other
    /// connection kinds are only selected.
    /// </summary>
    private async Task ExecuteTreeItemActionAsync(DeviceTreeItem? item)
    {
        if (item?.Device is null)
        {
            return;
        }

        await SelectTreeItemAsync(item);
        if (item.Device.ConnectionKind is ConnectionKind.LocalSerial or ConnectionKind.LocalUsb)
        {
            await ViewModel.RefreshAllLocalDataAsync();
            return;
        }

        if (item.Device.ConnectionKind == ConnectionKind.RemoteServer)
        {
            await ReadSelectedRemoteTabAsync();
        }
    }

    private async Task ReadSelectedRemoteTabAsync()
    {
        if (ApplicationTabView?.SelectedItem is not TabViewItem selectedTab)
        {
            return;
        }

        // A tab header may be plain text or a TextBlock; anything else yields an empty header and
        // no read.
        string header = selectedTab.Header switch
        {
            string directHeader => directHeader,
            TextBlock textBlock => textBlock.Text,
            _ => string.Empty
        };
        if (string.IsNullOrWhiteSpace(header))
        {
            return;
        }

        // Matching is on the tab header text in the current language. Any other header does nothing.
        // The durations only set the pace of the simulated progress.
        switch (header)
        {
            case var _ when header == Ui.TabConfiguration:
                await ShowCancelableOperationAsync(Ui.ConfigurationRead, Ui.LoadingConfiguration(), ViewModel.ReadConfigurationAsync, TimeSpan.FromSeconds(36));
                break;
            case var _ when header == Ui.TabFirmware:
                await ShowCancelableOperationAsync(Ui.FirmwareRead, Ui.LoadingFirmware(), ViewModel.RefreshFirmwareAsync, TimeSpan.FromSeconds(18));
                break;
            case var _ when header == Ui.TabParameters:
                await ShowCancelableOperationAsync(Ui.ParametersRead, Ui.LoadingParameters(), ViewModel.RefreshParametersAsync, TimeSpan.FromSeconds(18));
                break;
        }
    }

    /// <summary>
    /// Each keystroke restarts the timer, so BuildDeviceTree runs once after typing pauses.
    /// </summary>
    private void DeviceFilterTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        _deviceFilterDebounceTimer.Stop();
        _deviceFilterDebounceTimer.Start();
    }

    private void DeviceFilterDebounceTimer_Tick(Microsoft.UI.Dispatching.DispatcherQueueTimer sender, object args)
    {
        // Stopping the timer in its own tick makes it fire once per pause instead of repeating.
        sender.Stop();
        BuildDeviceTree();
    }

    /// <summary>
    /// Down and Up move the tree selection by one step from the filter box, and Enter runs the
    /// selected item's action like a double-tap; other keys reach the text box unchanged.
    /// </summary>
    private async void DeviceFilterTextBox_KeyDown(object sender, KeyRoutedEventArgs e)
    {
        switch (e.Key)
        {
            case VirtualKey.Down:
                // Arrow and Enter keys are consumed before the await, while the event is still
                // routing, so that the text box does not also act on them.
                e.Handled = true;
                await MoveTreeSelectionFromFilterAsync(1);
                break;
            case VirtualKey.Up:
                e.Handled = true;
                await MoveTreeSelectionFromFilterAsync(-1);
                break;
            case VirtualKey.Enter:
                e.Handled = true;
                await ExecuteTreeItemActionAsync(GetSelectedTreeItem());
                break;
        }
    }
}
