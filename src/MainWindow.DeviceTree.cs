/*
 * Drives the device tree side of the main window: keyboard moves through the filtered tree, a
 * hover info button and its details flyout, copying flyout values to the clipboard, window
 * shortcuts, the language and source mode menus, and serial port polling. Selection lives in two
 * places, the tree view control and `ViewModel.SelectedDevice`, and devices are always matched
 * across them by `DeviceId` (ordinal) plus `ConnectionKind`. `_isDeviceTreeMultiSelectEnabled`
 * decides whether the single or the multi tree view is shown. Changing the mode clears both views,
 * resets the view model selection and rebuilds. `BuildDeviceTree` refills the current view from
 * `ViewModel.DeviceTree` and then puts back whatever selection it captured before clearing.
 */
using System.Globalization;
using System.Linq;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using TorveNia.Models;
using Windows.ApplicationModel.DataTransfer;
using Windows.System;
using Windows.UI;
using Windows.UI.Core;

namespace TorveNia;

public sealed partial class MainWindow : Window, IComponentConnector
{
    /// <summary>
    /// Moves the selection by `offset` steps through the flattened list of device items in the
    /// current tree, so positive values go down and negative values go up; zero does nothing.
    /// </summary>
    private async Task MoveTreeSelectionFromFilterAsync(int offset)
    {
        if (offset == 0)
        {
            return;
        }

        var visibleItems = GetVisibleSelectableTreeItems();
        if (visibleItems.Count == 0)
        {
            return;
        }

        var selectedItem = GetSelectedTreeItem();
        // The current position is matched by both `DeviceId` and `ConnectionKind`, because one id
        // can appear under two connection kinds. The index is -1 when nothing is selected or the
        // selected device has been filtered out of the tree.
        var currentIndex = selectedItem == null
            ? -1
            : visibleItems.FindIndex(item =>
                item.Device != null &&
                selectedItem.Device != null &&
                string.Equals(item.Device.DeviceId, selectedItem.Device.DeviceId, StringComparison.Ordinal) &&
                item.Device.ConnectionKind == selectedItem.Device.ConnectionKind);

        // With no current position, a forward move starts at the first item and a backward move at
        // the last. Otherwise the move is clamped and never wraps: with 5 items, index 3 and
        // offset +5 gives 8, which is clamped to 4.
        var targetIndex = currentIndex < 0
            ? (offset > 0 ? 0 : visibleItems.Count - 1)
            : Math.Clamp(currentIndex + offset, 0, visibleItems.Count - 1);

        var targetItem = visibleItems[targetIndex];
        if (targetItem.Device == null)
        {
            return;
        }

        // The control's node is selected first so the highlight follows the keyboard.
        // `SelectTreeItemAsync` then updates the view model, and it returns early if that device
        // is already selected.
        var node = FindNodeByDevice(CurrentDeviceTreeView.RootNodes, targetItem.Device.DeviceId, targetItem.Device.ConnectionKind);
        if (node != null)
        {
            CurrentDeviceTreeView.SelectedNode = node;
        }

        await SelectTreeItemAsync(targetItem);
    }

    /// <summary>
    /// `SelectedItem` may be the `DeviceTreeItem` itself or a `TreeViewNode` wrapping it, so both
    /// forms are unwrapped; anything else yields null.
    /// </summary>
    private DeviceTreeItem? GetSelectedTreeItem()
    {
        return CurrentDeviceTreeView.SelectedItem switch
        {
            DeviceTreeItem item => item,
            TreeViewNode node => node.Content as DeviceTreeItem,
            _ => null
        };
    }

    /// <summary>
    /// Returns the device items in depth-first, parent-before-children order, which is the order
    /// used for keyboard moves.
    /// </summary>
    private List<DeviceTreeItem> GetVisibleSelectableTreeItems()
    {
        var items = new List<DeviceTreeItem>();
        CollectVisibleSelectableTreeItems(CurrentDeviceTreeView.RootNodes, items);
        return items;
    }

    /// <summary>
    /// Walks every node in `RootNodes` regardless of whether it is expanded. Items without a
    /// `Device`, such as grouping rows, are left out of the list, but their children are still
    /// visited.
    /// </summary>
    private static void CollectVisibleSelectableTreeItems(IList<TreeViewNode> nodes, List<DeviceTreeItem> items)
    {
        foreach (var node in nodes)
        {
            if (node.Content is DeviceTreeItem item && item.Device != null)
            {
                items.Add(item);
            }

            if (node.Children.Count > 0)
            {
                CollectVisibleSelectableTreeItems(node.Children, items);
            }
        }
    }

    /// <summary>
    /// Shows the row's info button only when the hovered row's data carries a device. Visibility,
    /// opacity and hit-testing are set together so a hidden button can't still take clicks.
    /// </summary>
    private void DeviceTreeItemHost_PointerEntered(object sender, PointerRoutedEventArgs e)
    {
        if (sender is not FrameworkElement host)
        {
            return;
        }

        // `FindName` searches the host's name scope; if the row template has no element with this
        // name, the handler does nothing.
        if (host.FindName("HoverInfoButton") is not Button infoButton)
        {
            return;
        }

        var item = host.DataContext switch
        {
            DeviceTreeItem treeItem => treeItem,
            TreeViewNode node => node.Content as DeviceTreeItem,
            _ => null
        };
        var hasInfo = item?.Device != null;

        infoButton.Visibility = hasInfo ? Visibility.Visible : Visibility.Collapsed;
        infoButton.Opacity = hasInfo ? 1 : 0;
        infoButton.IsHitTestVisible = hasInfo;
    }

    /// <summary>
    /// Leaving the row always hides the info button, whatever data the row holds.
    /// </summary>
    private void DeviceTreeItemHost_PointerExited(object sender, PointerRoutedEventArgs e)
    {
        if (sender is not FrameworkElement host)
        {
            return;
        }

        if (host.FindName("HoverInfoButton") is not Button infoButton)
        {
            return;
        }

        infoButton.Visibility = Visibility.Collapsed;
        infoButton.Opacity = 0;
        infoButton.IsHitTestVisible = false;
    }

    /// <summary>
    /// Fills the flyout attached to the info button from the row's device. When the data context
    /// has no device, the method returns and the flyout keeps whatever text it held from its last
    /// fill.
    /// </summary>
    private void HoverInfoButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button button || button.Flyout is not Flyout flyout)
        {
            return;
        }

        var (device, title) = button.DataContext switch
        {
            DeviceTreeItem item => (item.Device, item.Title),
            TreeViewNode node when node.Content is DeviceTreeItem item => (item.Device, item.Title),
            _ => ((DeviceSummary?)null, string.Empty)
        };

        if (device == null)
        {
            return;
        }

        // Title, type, IMEI, firmware and endpoint are written for every device. Each row after
        // these is shown only for `RemoteServer` devices; for other kinds the row is hidden,
        // though its text is still written.
        if (flyout.Content is FrameworkElement flyoutRoot)
        {
            UpdateFlyoutText(flyoutRoot, "FlyoutTitleTextBlock", title);
            UpdateFlyoutText(flyoutRoot, "FlyoutTypeValueTextBlock", ViewModel.GetFamilyLabel(device.FamilyCode));
            UpdateFlyoutText(flyoutRoot, "FlyoutImeiValueTextBlock", GetFlyoutImei(device));
            UpdateFlyoutText(flyoutRoot, "FlyoutFirmwareValueTextBlock", device.FirmwareVersion);
            UpdateFlyoutText(flyoutRoot, "FlyoutEndpointValueTextBlock", device.Endpoint);
            UpdateFlyoutValue(flyoutRoot, "FlyoutLoggedInRow", "FlyoutLoggedInValueTextBlock", device.ConnectionKind == ConnectionKind.RemoteServer, FormatUtcAsLocal(device.LastSeen));

            var isRemote = device.ConnectionKind == ConnectionKind.RemoteServer;
            UpdateFlyoutValue(flyoutRoot, "FlyoutDatabaseKeyRow", "FlyoutDatabaseKeyValueTextBlock", isRemote, device.DatabaseKey.ToString(CultureInfo.InvariantCulture));
            UpdateFlyoutValue(flyoutRoot, "FlyoutSerialNumberRow", "FlyoutSerialNumberValueTextBlock", isRemote, device.SerialNumber);
            UpdateFlyoutValue(flyoutRoot, "FlyoutCompanyRow", "FlyoutCompanyValueTextBlock", isRemote, device.CompanyName);
            UpdateFlyoutValue(flyoutRoot, "FlyoutVehicleBrandRow", "FlyoutVehicleBrandValueTextBlock", isRemote, device.VehicleBrand);
            UpdateFlyoutValue(flyoutRoot, "FlyoutVehicleModelRow", "FlyoutVehicleModelValueTextBlock", isRemote, device.VehicleModel);
            UpdateFlyoutValue(flyoutRoot, "FlyoutVehicleRegistrationNumberRow", "FlyoutVehicleRegistrationNumberValueTextBlock", isRemote, device.VehicleRegistrationNumber);
            UpdateFlyoutValue(flyoutRoot, "FlyoutVehicleProductionYearRow", "FlyoutVehicleProductionYearValueTextBlock", isRemote, device.VehicleProductionYear);
            UpdateFlyoutValue(flyoutRoot, "FlyoutCcidRow", "FlyoutCcidValueTextBlock", isRemote, device.Ccid);
            // Received and transmitted counts are shown as one invariant-culture string, for
            // example "1200 / 340".
            UpdateFlyoutValue(flyoutRoot, "FlyoutRxTxRow", "FlyoutRxTxValueTextBlock", isRemote, $"{device.RxData.ToString(CultureInfo.InvariantCulture)} / {device.TxData.ToString(CultureInfo.InvariantCulture)}");
            UpdateFlyoutValue(flyoutRoot, "FlyoutTimeoutRow", "FlyoutTimeoutValueTextBlock", isRemote, device.TimeoutSeconds.ToString(CultureInfo.InvariantCulture));
        }

        // The image is updated only when the flyout's root is a `StackPanel`, and only its first
        // `Image` child is used.
        if (flyout.Content is StackPanel flyoutStack)
        {
            var flyoutImage = flyoutStack.Children.OfType<Image>().FirstOrDefault();
            if (flyoutImage != null)
            {
                // The family code comes from the button's `Tag`, which may hold an `int` or a
                // numeric string. Anything else becomes 0, and the image is collapsed when the
                // view model returns no source for that code.
                var familyCode = (button.Tag is int tagFamilyCode)
                    ? tagFamilyCode
                    : int.TryParse(button.Tag as string, out var parsedFamilyCode) ? parsedFamilyCode : 0;
                var imageSource = ViewModel.CreateFamilyImageSource(familyCode);
                flyoutImage.Source = imageSource;
                flyoutImage.Visibility = imageSource == null ? Visibility.Collapsed : Visibility.Visible;
            }
        }
    }

    /// <summary>
    /// For a local serial or USB device that is also the selected device, the trimmed `Version` of
    /// the firmware entry with `Pid` 40 is preferred when it is not blank. Firmware entries are
    /// read only when the device matches the selection. In every other case the IMEI is taken from
    /// `Identifier`.
    /// </summary>
    private string GetFlyoutImei(DeviceSummary device)
    {
        if (device.ConnectionKind is ConnectionKind.LocalSerial or ConnectionKind.LocalUsb)
        {
            var selectedDevice = ViewModel.SelectedDevice;
            if (selectedDevice != null && string.Equals(selectedDevice.DeviceId, device.DeviceId, StringComparison.Ordinal))
            {
                var imeiFromFirmware = ViewModel.FirmwareEntries.FirstOrDefault(entry => entry.Pid == 40)?.Version?.Trim();
                if (!string.IsNullOrWhiteSpace(imeiFromFirmware))
                {
                    return imeiFromFirmware;
                }
            }
        }

        return ExtractImei(device.Identifier);
    }

    /// <summary>
    /// The button's `Tag` holds the name of the `TextBlock` to copy, looked up through the button's
    /// parent. A null `Text` is copied as an empty string.
    /// </summary>
    private async void CopyFlyoutValueButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button button ||
            button.Tag is not string textBlockName ||
            button.Parent is not FrameworkElement parent ||
            parent.FindName(textBlockName) is not TextBlock valueTextBlock)
        {
            return;
        }

        var text = valueTextBlock.Text ?? string.Empty;
        var package = new DataPackage();
        package.SetText(text);
        Clipboard.SetContent(package);
        // `Flush` keeps the copied text on the clipboard after the application closes.
        Clipboard.Flush();

        var icon = button.Content as FontIcon;
        // A click while the check mark still shows leaves it to the first click's restore.
        if (icon != null && icon.Glyph != "\uE73E")
        {
            // The glyph and brush are swapped for two seconds and then the originals are restored.
            // Because this is `async void`, the click handler returns at the delay.
            var originalGlyph = icon.Glyph;
            var originalForeground = icon.Foreground;
            icon.Glyph = "\uE73E";
            icon.Foreground = new SolidColorBrush(Color.FromArgb(255, 22, 163, 74));
            await Task.Delay(TimeSpan.FromSeconds(2));
            icon.Glyph = originalGlyph;
            icon.Foreground = originalForeground;
        }
    }

    private static void UpdateFlyoutText(FrameworkElement root, string textName, string value)
    {
        if (root.FindName(textName) is TextBlock textBlock)
        {
            textBlock.Text = value ?? string.Empty;
        }
    }

    /// <summary>
    /// Shows or hides a labelled row and sets its value. When the row is a `Grid`, its buttons (the
    /// copy button) are shown only for a non-blank value, so an empty field offers nothing to copy.
    /// Missing elements are skipped one by one.
    /// </summary>
    private static void UpdateFlyoutValue(FrameworkElement root, string rowName, string textName, bool isVisible, string value)
    {
        if (root.FindName(rowName) is UIElement row)
        {
            row.Visibility = isVisible ? Visibility.Visible : Visibility.Collapsed;
        }

        if (root.FindName(textName) is TextBlock textBlock)
        {
            textBlock.Text = value;
        }

        if (root.FindName(rowName) is Grid rowGrid)
        {
            var hasValue = !string.IsNullOrWhiteSpace(value);
            foreach (var button in rowGrid.Children.OfType<Button>())
            {
                button.Visibility = hasValue ? Visibility.Visible : Visibility.Collapsed;
            }
        }
    }

    /// <summary>
    /// Strips a leading "IMEI " whatever its case, so "imei 123" gives "123"; any other identifier
    /// is returned unchanged.
    /// </summary>
    private static string ExtractImei(string identifier)
    {
        const string prefix = "IMEI ";
        return identifier.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
            ? identifier[prefix.Length..]
            : identifier;
    }

    /// <summary>
    /// Blank or unparseable input is returned unchanged. A parsed value with no offset is taken as
    /// UTC, converted to local time and printed as "yyyy-MM-dd HH:mm:ss".
    /// </summary>
    private static string FormatUtcAsLocal(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return value;
        }

        if (DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces | DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var utcTimestamp))
        {
            return utcTimestamp.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        }

        return value;
    }

    /// <summary>
    /// Escape closes only the first open panel in a fixed order: editor, add dialog, repository
    /// configuration, extension firmware upgrade, batch job. Pressing it again closes the next one.
    /// Modifier state is read from the current thread because the key event reports only the key.
    /// </summary>
    private async void RootGrid_KeyDown(object sender, KeyRoutedEventArgs e)
    {
        if (e.Key == VirtualKey.Escape)
        {
            if (_activeConfigurationEditor != null)
            {
                CloseConfigurationEditor();
                e.Handled = true;
                return;
            }

            if (_activeConfigurationAddDialog != null)
            {
                CloseConfigurationAdd();
                e.Handled = true;
                return;
            }

            if (_activeRepositoryConfigurationPanel != null)
            {
                CloseRepositoryConfiguration();
                e.Handled = true;
                return;
            }

            if (_activeExtensionFirmwareUpgradePanel != null)
            {
                CloseExtensionFirmwareUpgrade();
                e.Handled = true;
                return;
            }

            if (_activeBatchJobPanel != null)
            {
                CloseBatchJob();
                e.Handled = true;
                return;
            }
        }

        var controlState = InputKeyboardSource.GetKeyStateForCurrentThread(VirtualKey.Control);
        if (!controlState.HasFlag(CoreVirtualKeyStates.Down) || e.Key != VirtualKey.B)
        {
            return;
        }

        // Ctrl+Shift+B only ever unlocks the bottom log UI and never locks it again; plain Ctrl+B
        // toggles multi-select mode.
        var shiftState = InputKeyboardSource.GetKeyStateForCurrentThread(VirtualKey.Shift);
        if (shiftState.HasFlag(CoreVirtualKeyStates.Down))
        {
            _isBottomLogUiUnlocked = true;
            UpdateBottomLogUiAvailability();
            e.Handled = true;
            return;
        }

        await SetDeviceTreeMultiSelectModeAsync(!_isDeviceTreeMultiSelectEnabled);
        e.Handled = true;
    }

    /// <summary>
    /// Ignores clicks while `ApplyDeviceTreeModeVisibility` is writing `IsChecked`, and before the
    /// toggle button exists.
    /// </summary>
    private async void BatchModeToggleButton_Click(object sender, RoutedEventArgs e)
    {
        if (_isUpdatingBatchModeToggle || BatchModeToggleButton == null)
        {
            return;
        }

        await SetDeviceTreeMultiSelectModeAsync(BatchModeToggleButton.IsChecked == true);
    }

    /// <summary>
    /// Check marks are recomputed from the view model every time the menu opens, so they match
    /// values that were changed elsewhere. A value not listed leaves every item unchecked.
    /// </summary>
    private void SourceModeMenuFlyout_Opening(object sender, object e)
    {
        var selected = ViewModel.SelectedSourceMode;
        SourceModeRepositoryMenuItem.IsChecked = string.Equals(selected, "Repository", StringComparison.Ordinal);
        SourceModeLocalMenuItem.IsChecked = string.Equals(selected, "Local", StringComparison.Ordinal);
    }

    private void LanguageMenuFlyout_Opening(object sender, object e)
    {
        var selected = ViewModel.SelectedLanguage;
        // Language codes are compared ordinally, so they must match the exact uppercase strings
        // that the click handlers below assign.
        LanguageEnMenuItem.IsChecked = string.Equals(selected, "EN", StringComparison.Ordinal);
        LanguagePlMenuItem.IsChecked = string.Equals(selected, "PL", StringComparison.Ordinal);
        LanguageDeMenuItem.IsChecked = string.Equals(selected, "DE", StringComparison.Ordinal);
    }

    private void LanguageEnMenuItem_Click(object sender, RoutedEventArgs e)
    {
        ViewModel.SelectedLanguage = "EN";
    }

    private void LanguagePlMenuItem_Click(object sender, RoutedEventArgs e)
    {
        ViewModel.SelectedLanguage = "PL";
    }

    private void LanguageDeMenuItem_Click(object sender, RoutedEventArgs e)
    {
        ViewModel.SelectedLanguage = "DE";
    }

    private void SourceModeRepositoryMenuItem_Click(object sender, RoutedEventArgs e)
    {
        ViewModel.SelectedSourceMode = "Repository";
    }

    private void SourceModeLocalMenuItem_Click(object sender, RoutedEventArgs e)
    {
        ViewModel.SelectedSourceMode = "Local";
    }

    /// <summary>
    /// Clicking the main part of the split button opens the same flyout as its arrow.
    /// </summary>
    private void LanguageButton_Click(SplitButton sender, SplitButtonClickEventArgs args)
    {
        sender.Flyout?.ShowAt(sender);
    }

    private void SourceModeButton_Click(SplitButton sender, SplitButtonClickEventArgs args)
    {
        sender.Flyout?.ShowAt(sender);
    }

    /// <summary>
    /// Polls for local device changes by comparing a signature string, and skips the tick while a
    /// refresh is running or the view model is busy. The view model is refreshed and the tree
    /// rebuilt only when the signature differs.
    /// </summary>
    private async void SerialPortWatcherTimer_Tick(Microsoft.UI.Dispatching.DispatcherQueueTimer sender, object args)
    {
        if (_isSerialPortRefreshRunning || ViewModel.IsBusy)
        {
            return;
        }

        var nextSignature = await GetLocalDeviceSignatureAsync();
        if (string.Equals(nextSignature, _lastLocalDeviceSignature, StringComparison.Ordinal))
        {
            return;
        }

        _isSerialPortRefreshRunning = true;
        try
        {
            // The new signature is stored before the refresh starts. It is read again after the
            // rebuild so the next tick compares against the state that was actually loaded. The
            // running flag is cleared in `finally` even if the refresh throws.
            _lastLocalDeviceSignature = nextSignature;
            await ViewModel.RefreshLocalDevicesAsync();
            BuildDeviceTree();
            _lastLocalDeviceSignature = await GetLocalDeviceSignatureAsync();
        }
        finally
        {
            _isSerialPortRefreshRunning = false;
        }
    }

    /// <summary>
    /// Both tree views always exist, and only the one for the current mode is visible. The
    /// `IsChecked` write is wrapped in `_isUpdatingBatchModeToggle` so
    /// `BatchModeToggleButton_Click` does not act on it.
    /// </summary>
    private void ApplyDeviceTreeModeVisibility()
    {
        DeviceTreeViewSingle.Visibility = _isDeviceTreeMultiSelectEnabled ? Visibility.Collapsed : Visibility.Visible;
        DeviceTreeViewMulti.Visibility = _isDeviceTreeMultiSelectEnabled ? Visibility.Visible : Visibility.Collapsed;
        ViewModel.UpdateDeviceTreeMultiSelectMode(_isDeviceTreeMultiSelectEnabled);

        if (BatchModeToggleButton != null)
        {
            _isUpdatingBatchModeToggle = true;
            BatchModeToggleButton.IsChecked = _isDeviceTreeMultiSelectEnabled;
            _isUpdatingBatchModeToggle = false;
        }
    }

    /// <summary>
    /// When the mode is unchanged, only visibility is applied again. Otherwise both views are
    /// cleared before the flag flips so neither keeps a stale selection. The view model is then
    /// deselected and the tree is rebuilt into the newly current view.
    /// </summary>
    private async Task SetDeviceTreeMultiSelectModeAsync(bool isEnabled)
    {
        if (_isDeviceTreeMultiSelectEnabled == isEnabled)
        {
            ApplyDeviceTreeModeVisibility();
            return;
        }

        ClearDeviceTreeSelections();
        _isDeviceTreeMultiSelectEnabled = isEnabled;
        ApplyDeviceTreeModeVisibility();
        await ViewModel.SelectDeviceAsync(null);
        BuildDeviceTree();
        UpdateSelectedDeviceSelectionState();
    }

    private void ClearDeviceTreeSelections()
    {
        DeviceTreeViewSingle.SelectedNode = null;
        DeviceTreeViewSingle.SelectedNodes.Clear();
        DeviceTreeViewMulti.SelectedNode = null;
        DeviceTreeViewMulti.SelectedNodes.Clear();
    }

    /// <summary>
    /// The filter, the single selection and the multi-selected keys are all captured before
    /// anything is cleared, because clearing removes the selection. `_isRebuildingDeviceTree` stays
    /// true for the whole clear and refill, and is reset in `finally`.
    /// </summary>
    private void BuildDeviceTree()
    {
        var deviceFilter = ParseDeviceFilterCriteria(DeviceFilterTextBox?.Text);
        var selectedDeviceId = ViewModel.SelectedDevice?.DeviceId;
        var selectedConnectionKind = ViewModel.SelectedDevice?.ConnectionKind;
        var currentTreeView = CurrentDeviceTreeView;
        var inactiveTreeView = InactiveDeviceTreeView;
        var selectedMultiDeviceKeys = _isDeviceTreeMultiSelectEnabled
            ? DeviceTreeViewMulti.SelectedNodes
                .Select(node => node.Content)
                .OfType<DeviceTreeItem>()
                .Where(item => item.Device != null)
                .Select(item => (item.Device!.DeviceId, item.Device.ConnectionKind))
                .ToHashSet()
            : [];
        _isRebuildingDeviceTree = true;

        try
        {
            ClearDeviceTreeSelections();
            inactiveTreeView.RootNodes.Clear();
            currentTreeView.RootNodes.Clear();
            currentTreeView.SelectedNode = null;

            foreach (var item in ViewModel.DeviceTree)
            {
                // The text filter is passed only for top-level items whose subtree holds a remote
                // server device. Other items get `DeviceFilterCriteria.Empty`, and items for which
                // `BuildNode` returns null are left out.
                var node = BuildNode(
                    item,
                    ContainsRemoteDevice(item) ? deviceFilter : DeviceFilterCriteria.Empty);

                if (node != null)
                {
                    currentTreeView.RootNodes.Add(node);
                }
            }

            // In multi mode the saved selection keys are matched back to the new nodes; otherwise
            // the view model's single selection is restored. A device that is no longer in the
            // tree is silently dropped from the selection.
            if (_isDeviceTreeMultiSelectEnabled && selectedMultiDeviceKeys.Count > 0)
            {
                foreach (var key in selectedMultiDeviceKeys)
                {
                    var node = FindNodeByDevice(currentTreeView.RootNodes, key.DeviceId, key.ConnectionKind);
                    if (node != null)
                    {
                        currentTreeView.SelectedNodes.Add(node);
                    }
                }
            }
            else if (!string.IsNullOrWhiteSpace(selectedDeviceId) && selectedConnectionKind.HasValue)
            {
                var node = FindNodeByDevice(currentTreeView.RootNodes, selectedDeviceId, selectedConnectionKind.Value);
                if (node != null)
                {
                    currentTreeView.SelectedNode = node;
                }
            }
        }
        finally
        {
            _isRebuildingDeviceTree = false;
        }

        UpdateSelectedDeviceSelectionState();
    }

    /// <summary>
    /// True if this item or any descendant, searched recursively, is a `RemoteServer` device.
    /// </summary>
    private static bool ContainsRemoteDevice(DeviceTreeItem item)
    {
        if (item.Device?.ConnectionKind == ConnectionKind.RemoteServer)
        {
            return true;
        }

        return item.Children.Any(ContainsRemoteDevice);
    }

    /// <summary>
    /// Nothing is sent to the view model when the item's device already matches the selection by id
    /// and kind. A null item, or an item without a device, clears the view model selection.
    /// </summary>
    private async Task SelectTreeItemAsync(DeviceTreeItem? item)
    {
        var device = item?.Device;
        if (device != null)
        {
            var selected = ViewModel.SelectedDevice;
            if (selected != null &&
                string.Equals(device.DeviceId, selected.DeviceId, StringComparison.Ordinal) &&
                device.ConnectionKind == selected.ConnectionKind)
            {
                return;
            }
        }

        await ViewModel.SelectDeviceAsync(item?.Device);
    }
}
