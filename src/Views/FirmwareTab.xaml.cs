/*
 * Code-behind for the firmware tab: it turns button clicks into calls on the bound MainViewModel
 * and hosts the modal dialogs that run those calls. Upgrade, extension upgrade and Dallas upload
 * first pick a source through a file picker or a MainWindow panel. They then pass a delegate to
 * one of the progress dialogs, which starts it when the dialog opens, turns a close during the run
 * into cancellation, and reopens itself on Retry. The firmware list is not bound straight to the
 * view model: ApplyFirmwareFilter builds a filtered snapshot whenever the view model signals a new
 * entries revision, the filter text changes or a refresh ends. Both clear actions go through an
 * availability check and a confirmation dialog before anything runs.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using TorveNia.Models;
using TorveNia.Services;
using TorveNia.ViewModels;
using WinRT.Interop;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage.Pickers;

namespace TorveNia.Views;

#pragma warning disable WMC9999
public sealed partial class FirmwareTab : UserControl
#pragma warning restore WMC9999
{
    /// <summary>
    /// Separate settings identifiers let the Dallas picker and the firmware upgrade picker keep
    /// their own picker state, such as the last folder, apart from each other.
    /// </summary>
    private const string DallasPickerSettingsId = "FirmwareDallasPicker";
    private const string FirmwareUpgradePickerSettingsId = "FirmwareUpgradePicker";
    /// <summary>
    /// The view model whose PropertyChanged this control is subscribed to. It is kept apart from
    /// the dependency property value so AttachViewModel can unsubscribe from the previous instance
    /// when the property changes.
    /// </summary>
    private MainViewModel? _subscribedViewModel;

    /// <summary>
    /// OnViewModelChanged runs on every change of the property, including changes made by bindings,
    /// and moves the PropertyChanged subscription.
    /// </summary>
    public static readonly DependencyProperty ViewModelProperty =
        DependencyProperty.Register(nameof(ViewModel), typeof(MainViewModel), typeof(FirmwareTab), new PropertyMetadata(null, OnViewModelChanged));

    public MainViewModel? ViewModel
    {
        get => (MainViewModel?)GetValue(ViewModelProperty);
        set => SetValue(ViewModelProperty, value);
    }

    /// <summary>
    /// Exposes the shared text catalog so markup can bind localized strings; the bindings read it
    /// again only when Bindings.Update runs.
    /// </summary>
    public UiTextCatalog Ui => UiLanguageService.Instance.Texts;

    public FirmwareTab()
    {
        InitializeComponent();
        // Bindings are refreshed on Loaded and again whenever the UI language changes, so texts
        // pulled from Ui follow the current language.
        Loaded += FirmwareTab_Loaded;
        UiLanguageService.Instance.LanguageChanged += UiLanguageService_LanguageChanged;
    }

    private void FirmwareTab_Loaded(object sender, RoutedEventArgs e)
    {
        Bindings.Update();
    }

    private void UiLanguageService_LanguageChanged(object? sender, EventArgs e)
    {
        // The update goes through the control's dispatcher queue, so it runs on the UI thread
        // whichever thread raised the event.
        DispatcherQueue.TryEnqueue(Bindings.Update);
    }

    /// <summary>
    /// Starts a firmware upgrade of the selected device, either from a local .xml or .hex file or
    /// from a repository entry chosen in a panel; any exception thrown along the way ends up in
    /// StatusText.
    /// </summary>
    private async void UpgradeButton_Click(object sender, RoutedEventArgs e)
    {
        if (ViewModel == null)
        {
            return;
        }

        if (ViewModel.SelectedDevice == null)
        {
            ViewModel.StatusText = "Select a device in Device explorer first.";
            return;
        }

        // Both flows need the MainWindow instance, the repository flow for its panel host, so
        // without it the click does nothing.
        if (App.CurrentWindow is not MainWindow mainWindow)
        {
            return;
        }

        try
        {
            // Only the exact, case-sensitive value Local takes the file path; any other mode,
            // including null, falls through to the repository flow.
            if (string.Equals(ViewModel.SelectedSourceMode, "Local", StringComparison.Ordinal))
            {
                var picker = new FileOpenPicker
                {
                    SettingsIdentifier = FirmwareUpgradePickerSettingsId
                };
                picker.FileTypeFilter.Add(".xml");
                picker.FileTypeFilter.Add(".hex");

                // In a desktop app the picker must be tied to a window handle before it is shown.
                InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(App.CurrentWindow!));
                var file = await picker.PickSingleFileAsync();
                if (file == null)
                {
                    return;
                }

                // The path is remembered before the upload dialog opens, so it is kept even if the
                // upload later fails or is cancelled.
                ViewModel.RememberLocalFirmwareFilePath(file.Path);
                // The lambda runs once per dialog run, so a Retry calls
                // UpgradeFirmwareFromFileAsync again with the same path.
                await ShowFirmwareUploadDialogAsync(Path.GetFileName(file.Path), (cancellationToken, progress) =>
                    ViewModel.UpgradeFirmwareFromFileAsync(file.Path, cancellationToken, progress));
                return;
            }

            // When the selector is not shown, null is passed instead of the family list.
            var showFamilySelector = ViewModel.ShouldShowFirmwareRepositoryFamilySelector();
            var entries = await ViewModel.GetRepositoryFirmwareEntriesAsync(true);
            var panel = new RepositoryConfigurationPanel(
                Ui.FirmwareUpgrade,
                Ui.FirmwareUpgrade,
                entries,
                false,
                string.Empty,
                "Kontaktujte manažera systému.",
                ViewModel.SelectedDeviceFamily,
                showFamilySelector ? ViewModel.DeviceFamilies.ToList() : null,
                false,
                true,
                true,
                Ui.FirmwareBackgroundUpgrade,
                false,
                null);
            // Tooltip and availability of the secondary background-upgrade button are set before
            // the panel is shown, and availability is read again after each reload of the entries.
            panel.SecondaryButtonToolTip = ViewModel.GetFirmwareBackgroundUpgradeTooltipText();
            panel.SecondaryButtonAvailabilityEnabled = ViewModel.IsFirmwareBackgroundUpgradeAvailable();
            // These async lambdas are effectively async void, so an exception escaping them would
            // not reach the surrounding catch; each handler catches and reports into StatusText
            // itself.
            panel.SkipOlderVersionsChanged += async (_, skipOlderVersions) =>
            {
                try
                {
                    // Reloads with the panel's current family and the new skip flag, so toggling
                    // the flag keeps the chosen family.
                    panel.UpdateEntries(await ViewModel.GetRepositoryFirmwareEntriesAsync(panel.SelectedFamily, skipOlderVersions));
                    panel.SecondaryButtonAvailabilityEnabled = ViewModel.IsFirmwareBackgroundUpgradeAvailable();
                }
                catch (Exception ex)
                {
                    ViewModel.StatusText = ex.Message;
                }
            };
            // The family argument is not used; the reload reads panel.SelectedFamily together with
            // the current skip flag.
            panel.FamilyChanged += async (_, family) =>
            {
                try
                {
                    panel.UpdateEntries(await ViewModel.GetRepositoryFirmwareEntriesAsync(panel.SelectedFamily, panel.SkipOlderVersions));
                    panel.SecondaryButtonAvailabilityEnabled = ViewModel.IsFirmwareBackgroundUpgradeAvailable();
                }
                catch (Exception ex)
                {
                    ViewModel.StatusText = ex.Message;
                }
            };

            var selectedName = await mainWindow.ShowRepositoryConfigurationAsync(panel);
            // A null or blank name means the panel was closed without a choice, and nothing is
            // uploaded.
            if (string.IsNullOrWhiteSpace(selectedName))
            {
                return;
            }

            // The secondary action starts a background upgrade, which needs a numeric version
            // rather than a file upload.
            if (panel.LastAction == RepositoryConfigurationPanel.PanelAction.Secondary)
            {
                var selectedEntry = panel.SelectedEntry;
                // The pattern fails both when no entry is selected and when its VersionNumber is
                // null, so either case stops with a status message.
                if (selectedEntry?.VersionNumber is not uint selectedVersionNumber)
                {
                    ViewModel.StatusText = "The selected firmware does not expose a version number.";
                    return;
                }

                await ShowFirmwareBackgroundUpgradeDialogAsync(selectedEntry.Name, selectedVersionNumber);
                return;
            }

            // panel.SelectedFamily is read when the lambda runs, that is when the dialog opens and
            // again on each Retry.
            await ShowFirmwareUploadDialogAsync(selectedName, (cancellationToken, progress) =>
                ViewModel.UpgradeFirmwareAsync(selectedName, panel.SelectedFamily, cancellationToken, progress));
        }
        catch (Exception ex)
        {
            ViewModel.StatusText = ex.Message;
        }
    }

    /// <summary>
    /// Uploads extension firmware from the repository; it needs a selected device that is connected
    /// through the remote server.
    /// </summary>
    private async void UpgradeExtensionButton_Click(object sender, RoutedEventArgs e)
    {
        if (ViewModel == null)
        {
            return;
        }
        if (ViewModel.SelectedDevice == null)
        {
            ViewModel.StatusText = "Select a device in Device explorer first.";
            return;
        }
        if (ViewModel.SelectedDevice.ConnectionKind != ConnectionKind.RemoteServer)
        {
            ViewModel.StatusText = "Available only in remote mode.";
            return;
        }
        if (App.CurrentWindow is not MainWindow mainWindow)
        {
            return;
        }

        try
        {
            // The panel receives the view model and the list of extension operations; its result
            // pairs the chosen operation with an entry name.
            var panel = new ExtensionFirmwareUpgradePanel(ViewModel, ViewModel.GetExtensionFirmwareOperations());
            var selection = await mainWindow.ShowExtensionFirmwareUpgradeAsync(panel);
            // A null selection or a blank entry name means the panel was dismissed.
            if (selection == null || string.IsNullOrWhiteSpace(selection.Value.EntryName))
            {
                return;
            }
            await ShowFirmwareUploadDialogAsync(selection.Value.EntryName, (cancellationToken, progress) =>
                ViewModel.UploadExtensionFirmwareFromRepositoryAsync(selection.Value.Operation, selection.Value.EntryName, cancellationToken, progress));
        }
        catch (Exception ex)
        {
            ViewModel.StatusText = ex.Message;
        }
    }

    /// <summary>
    /// Clear BlackBox and Clear Configuration follow the same steps. First an availability check
    /// runs, and an information dialog shows the blocked reason if it fails. Then a confirmation
    /// dialog appears whose default button is Cancel, so Enter does not start the clear.
    /// </summary>
    private async void BlackBoxButton_Click(object sender, RoutedEventArgs e)
    {
        if (ViewModel == null)
        {
            return;
        }
        // If the check gives no reason, a generic text is shown instead.
        if (!ViewModel.TryPrepareLocalFirmwareClear(out _, out var blockedReason))
        {
            await ShowInformationAsync("Clear BlackBox", blockedReason ?? "Operation is not available.");
            return;
        }

        var confirmed = await ShowConfirmationAsync(
            "Clear BlackBox",
            "All measurement data will be removed from the device. This operation is irreversible. Are you sure?");

        if (!confirmed)
        {
            return;
        }

        // Runs only after Yes; the view model call is awaited so the click handler ends with the
        // operation.
        await ViewModel.ClearBlackBoxAsync();
    }

    private async void SettingsButton_Click(object sender, RoutedEventArgs e)
    {
        if (ViewModel == null)
        {
            return;
        }
        // Uses the same availability check as Clear BlackBox, so both actions are blocked under
        // the same conditions.
        if (!ViewModel.TryPrepareLocalFirmwareClear(out _, out var blockedReason))
        {
            await ShowInformationAsync("Clear Configuration", blockedReason ?? "Operation is not available.");
            return;
        }

        var confirmed = await ShowConfirmationAsync(
            "Clear Configuration",
            "All device configuration will be removed. Are you sure?");

        if (!confirmed)
        {
            return;
        }

        await ViewModel.ClearFirmwareSettingsAsync();
    }

    /// <summary>
    /// A click on the main part of the split button opens the same flyout as its arrow, so both
    /// parts of the button lead to the flyout.
    /// </summary>
    private void ClearButton_Click(SplitButton sender, SplitButtonClickEventArgs args)
    {
        sender.Flyout?.ShowAt(sender);
    }

    /// <summary>
    /// Uploads a Dallas .xml file. With multi-select on, it goes to every selected remote device
    /// through a batch job; otherwise it goes to the single selected device through the progress
    /// dialog.
    /// </summary>
    private async void DallasButton_Click(object sender, RoutedEventArgs e)
    {
        if (ViewModel == null || App.CurrentWindow == null)
        {
            return;
        }

        var picker = new FileOpenPicker
        {
            SettingsIdentifier = DallasPickerSettingsId
        };
        picker.FileTypeFilter.Add(".xml");

        InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(App.CurrentWindow));
        var file = await picker.PickSingleFileAsync();
        if (file == null)
        {
            return;
        }

        // Remembered as soon as a file is picked and before any device checks, so it is stored
        // even if no upload follows.
        ViewModel.RememberDallasFilePath(file.Path);

        if (App.CurrentWindow is not MainWindow mainWindow)
        {
            return;
        }

        // In multi-select mode only remote devices take part; local ones are deselected in the
        // tree so the selection matches what the batch runs on.
        if (mainWindow.IsDeviceTreeMultiSelectEnabled)
        {
            var selectedDevices = mainWindow.GetSelectedDevices();
            var selectedLocalDevices = selectedDevices
                .Where(device => device.ConnectionKind != ConnectionKind.RemoteServer)
                .ToList();
            if (selectedLocalDevices.Count > 0)
            {
                mainWindow.DeselectDevices(selectedLocalDevices);
            }

            // Duplicate tree entries for one device collapse into one job: two selected nodes
            // sharing a DeviceId give a single item, the first in selection order. Since only
            // remote devices pass the filter, ConnectionKind is the same for every key.
            var remoteDevices = selectedDevices
                .Where(device => device.ConnectionKind == ConnectionKind.RemoteServer)
                .GroupBy(device => (device.DeviceId, device.ConnectionKind))
                .Select(group => group.First())
                .ToList();
            // Counting happens after local devices were removed, so a selection made only of local
            // devices ends here with a status message.
            if (remoteDevices.Count == 0)
            {
                ViewModel.StatusText = "Select one or more remote devices in Device explorer first.";
                return;
            }

            // Each batch item uploads the same file to one device and returns an empty result; the
            // report line shows only the file name.
            var panel = new BatchJobPanel(
                mainWindow,
                Ui.DallasBatchTitle,
                remoteDevices,
                async (device, cancellationToken, progress) =>
                {
                    await ViewModel.UploadDallasBatchItemAsync(device, file.Path, cancellationToken, progress);
                    return new BatchJobPanel.BatchJobResult();
                },
                [new BatchJobPanel.BatchJobReportLine(Ui.BatchJobDallasFile, Path.GetFileName(file.Path))]);
            await mainWindow.ShowBatchJobAsync(panel);
            return;
        }

        // Without multi-select, the single selected device is required.
        if (ViewModel.SelectedDevice == null)
        {
            ViewModel.StatusText = "Select a device in Device explorer first.";
            return;
        }

        await ShowDallasUploadDialogAsync(file.Path);
    }

    /// <summary>
    /// Re-reads the firmware list and keeps the user's scroll position across the rebuild of the
    /// list.
    /// </summary>
    private async void RefreshButton_Click(object sender, RoutedEventArgs e)
    {
        if (ViewModel == null)
        {
            return;
        }

        // The offset is read before the refresh because ApplyFirmwareFilter replaces ItemsSource,
        // which resets scrolling. If no ScrollViewer is found, the offset is null and restoring is
        // skipped.
        var scrollViewer = FindDescendant<ScrollViewer>(FirmwareListView);
        var verticalOffset = scrollViewer?.VerticalOffset;
        // With a MainWindow and a selected device, the refresh runs inside the window's cancelable
        // operation with these texts and a 36-second span; otherwise it is awaited directly.
        if (App.CurrentWindow is MainWindow mainWindow && ViewModel.SelectedDevice != null)
        {
            await mainWindow.ShowCancelableOperationAsync(
                Ui.FirmwareRead,
                Ui.LoadingFirmware(),
                ViewModel.RefreshFirmwareAsync,
                TimeSpan.FromSeconds(36));
        }
        else
        {
            await ViewModel.RefreshFirmwareAsync();
        }
        // Applied after the refresh so the new entries show under the current filter, even if no
        // revision change was raised.
        ApplyFirmwareFilter();
        if (verticalOffset is double preservedOffset && scrollViewer != null)
        {
            // Layout is updated first so the scroll viewer knows the new extent before it is asked
            // to scroll, and the jump is made without animation.
            FirmwareListView.UpdateLayout();
            scrollViewer.ChangeView(null, preservedOffset, null, disableAnimation: true);
        }
    }

    private void FirmwareFilterTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        ApplyFirmwareFilter();
    }

    /// <summary>
    /// Copies the version string stored in the button's Tag to the clipboard and shows a check mark
    /// on the button for two seconds.
    /// </summary>
    private async void FirmwareCopyButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button button || button.Tag is not string versionValue || string.IsNullOrWhiteSpace(versionValue))
        {
            return;
        }

        var package = new DataPackage();
        package.SetText(versionValue);
        Clipboard.SetContent(package);
        // Flush keeps the clipboard content available after the app closes.
        Clipboard.Flush();

        // A click while the check mark still shows leaves it to the first click's restore.
        if (button.Content is FontIcon icon && icon.Glyph != "\uE73E")
        {
            // The icon's glyph and brush are saved so they can be put back after the delay; the
            // button stays clickable while waiting.
            var originalGlyph = icon.Glyph;
            var originalForeground = icon.Foreground;
            icon.Glyph = "\uE73E";
            icon.Foreground = new SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(255, 22, 163, 74));

            // The await resumes on the UI thread that ran the click handler, so restoring the icon
            // afterwards is allowed.
            await Task.Delay(TimeSpan.FromSeconds(2));

            icon.Glyph = originalGlyph;
            icon.Foreground = originalForeground;
        }
    }

    /// <summary>
    /// Hovering a row shows its copy button and leaving hides it. Opacity is used instead of
    /// Visibility, so the button keeps its space and the row layout does not shift.
    /// </summary>
    private void FirmwareRow_PointerEntered(object sender, PointerRoutedEventArgs e)
    {
        // FindName looks the button up by name in the row's own template, so each row changes only
        // its own button.
        if (sender is FrameworkElement fe &&
            fe.FindName("FirmwareCopyButton") is Button copyBtn)
        {
            copyBtn.Opacity = 1;
        }
    }

    private void FirmwareRow_PointerExited(object sender, PointerRoutedEventArgs e)
    {
        if (sender is FrameworkElement fe &&
            fe.FindName("FirmwareCopyButton") is Button copyBtn)
        {
            copyBtn.Opacity = 0;
        }
    }

    /// <summary>
    /// Depth-first search that returns the first element of type T. It checks the root itself
    /// before its children, in child order; a null root or no match gives null.
    /// </summary>
    private static T? FindDescendant<T>(DependencyObject? root) where T : DependencyObject
    {
        if (root == null)
        {
            return null;
        }
        if (root is T typed)
        {
            return typed;
        }
        var count = VisualTreeHelper.GetChildrenCount(root);
        for (var i = 0; i < count; i++)
        {
            var result = FindDescendant<T>(VisualTreeHelper.GetChild(root, i));
            if (result != null)
            {
                return result;
            }
        }
        return null;
    }

    /// <summary>
    /// Rebuilds the list's ItemsSource from ViewModel.FirmwareEntries. An entry stays when the
    /// trimmed filter text occurs in its Name, ignoring case, and a blank filter keeps all entries.
    /// For example "  v2 " becomes "v2" and matches a name like "FW_V2.hex". The result is a new
    /// list each time, so later changes to FirmwareEntries show only after this runs again.
    /// </summary>
    private void ApplyFirmwareFilter()
    {
        if (ViewModel == null)
        {
            return;
        }

        var filter = FirmwareFilterTextBox?.Text?.Trim();
        var filtered = string.IsNullOrWhiteSpace(filter)
            ? ViewModel.FirmwareEntries.ToList()
            : ViewModel.FirmwareEntries
                .Where(item => item.Name.Contains(filter, StringComparison.OrdinalIgnoreCase))
                .ToList();

        FirmwareListView.ItemsSource = filtered;

        // The selection is restored only when the view model's selected firmware is still in the
        // filtered list; otherwise nothing is selected. The view model's own selection is not
        // changed here.
        if (ViewModel.SelectedFirmware != null && filtered.Contains(ViewModel.SelectedFirmware))
        {
            FirmwareListView.SelectedItem = ViewModel.SelectedFirmware;
        }
        else
        {
            FirmwareListView.SelectedItem = null;
        }
    }

    private static void OnViewModelChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is FirmwareTab tab)
        {
            // A value that is not a MainViewModel attaches null, which only removes the old
            // subscription.
            tab.AttachViewModel(e.NewValue as MainViewModel);
        }
    }

    /// <summary>
    /// Moves the PropertyChanged subscription from the old view model to the new one, so a replaced
    /// view model no longer updates this control. With a null view model the list is left as it
    /// was.
    /// </summary>
    private void AttachViewModel(MainViewModel? viewModel)
    {
        if (_subscribedViewModel != null)
        {
            _subscribedViewModel.PropertyChanged -= ViewModel_PropertyChanged;
        }

        _subscribedViewModel = viewModel;
        if (_subscribedViewModel != null)
        {
            _subscribedViewModel.PropertyChanged += ViewModel_PropertyChanged;
            // Fills the list at once for the new view model instead of waiting for its next
            // revision change.
            ApplyFirmwareFilter();
        }
    }

    private void ViewModel_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only the revision property triggers a refilter; other property changes are ignored here.
        if (e.PropertyName == nameof(MainViewModel.FirmwareEntriesRevision))
        {
            ApplyFirmwareFilter();
        }
    }

    /// <summary>
    /// Builds a themed Yes/Cancel dialog with an icon and wrapped text. It returns true only when
    /// Yes is pressed, and Cancel is the default button.
    /// </summary>
    private async Task<bool> ShowConfirmationAsync(string title, string message)
    {
        var accentBrush = new SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(255, 255, 185, 0));

        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = title,
            PrimaryButtonText = "Yes",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Close
        };

        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 12,
            MaxWidth = 460
        };
        panel.Children.Add(new FontIcon
        {
            Glyph = "\uE7BA",
            Foreground = accentBrush,
            FontSize = 22,
            VerticalAlignment = VerticalAlignment.Top
        });
        panel.Children.Add(new TextBlock
        {
            Text = message,
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 420
        });

        dialog.Content = panel;
        App.ApplyCurrentTheme(dialog);

        return await dialog.ShowAsync() == ContentDialogResult.Primary;
    }

    /// <summary>
    /// Shows a message whose default button is Read data; pressing it awaits RefreshFirmwareAsync,
    /// while Cancel does nothing further.
    /// </summary>
    private async Task ShowInformationAsync(string title, string message)
    {
        var accentBrush = new SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(255, 0, 120, 215));

        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = title,
            PrimaryButtonText = "Read data",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary
        };

        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 12,
            MaxWidth = 460
        };
        panel.Children.Add(new FontIcon
        {
            Glyph = "\uE946",
            Foreground = accentBrush,
            FontSize = 22,
            VerticalAlignment = VerticalAlignment.Top
        });
        panel.Children.Add(new TextBlock
        {
            Text = message,
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 420
        });

        dialog.Content = panel;
        App.ApplyCurrentTheme(dialog);
        var dialogResult = await dialog.ShowAsync();
        if (dialogResult == ContentDialogResult.Primary && ViewModel != null)
        {
            await ViewModel.RefreshFirmwareAsync();
        }
    }

    /// <summary>
    /// Runs the single-device Dallas upload in a modal dialog with progress, elapsed time and a
    /// result line. The upload starts from the Opened event, and a close during the run requests
    /// cancellation but keeps the dialog open. After a failure, Retry opens a new dialog for the
    /// same file.
    /// </summary>
    private async Task ShowDallasUploadDialogAsync(string filePath)
    {
        if (ViewModel?.SelectedDevice is null)
        {
            return;
        }

        // Local USB devices get a fixed label; others show their description, or their name when
        // the description is blank.
        var deviceLabel = ViewModel.SelectedDevice.ConnectionKind == ConnectionKind.LocalUsb
            ? "USB HID device"
            : !string.IsNullOrWhiteSpace(ViewModel.SelectedDevice.Description)
                ? ViewModel.SelectedDevice.Description
                : ViewModel.SelectedDevice.Name;

        // The bar and the percentage stay at 0 until the first progress report arrives.
        var progressBar = new ProgressBar
        {
            Minimum = 0,
            Maximum = 100,
            Value = 0,
            IsIndeterminate = false,
            Height = 6,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };

        var progressText = new TextBlock
        {
            Text = "0%",
            VerticalAlignment = VerticalAlignment.Center,
            Width = 44,
            TextAlignment = TextAlignment.Right
        };

        var uploadStateText = new TextBlock
        {
            Text = Ui.UploadingDallasToDevice(deviceLabel),
            TextWrapping = TextWrapping.Wrap
        };
        var resultIcon = new FontIcon
        {
            FontSize = 22,
            Visibility = Visibility.Collapsed,
            VerticalAlignment = VerticalAlignment.Top
        };
        var resultText = new TextBlock
        {
            Visibility = Visibility.Collapsed,
            VerticalAlignment = VerticalAlignment.Center
        };
        var resultPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Visibility = Visibility.Collapsed,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        resultPanel.Children.Add(resultIcon);
        resultPanel.Children.Add(resultText);

        var startedAt = DateTimeOffset.Now;
        var elapsedText = new TextBlock
        {
            Text = Ui.Elapsed("00:00"),
            Opacity = 0.72,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        // The timer is created on the current thread's dispatcher queue, so its ticks run on the
        // UI thread and may update the text block.
        var elapsedTimer = DispatcherQueue.GetForCurrentThread().CreateTimer();
        elapsedTimer.Interval = TimeSpan.FromSeconds(1);
        elapsedTimer.Tick += (_, __) =>
        {
            var elapsed = DateTimeOffset.Now - startedAt;
            // Only minutes and seconds are shown: 75 seconds gives "01:15", and past an hour the
            // hours are dropped, so 1 h 2 min 5 s gives "02:05".
            elapsedText.Text = Ui.Elapsed(elapsed.ToString(@"mm\:ss"));
        };

        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            CloseButtonText = Ui.Cancel,
            DefaultButton = ContentDialogButton.Close,
            Content = new StackPanel
            {
                Spacing = 12,
                MinWidth = 420,
                Children =
                {
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 12,
                        Children =
                        {
                            uploadStateText
                        }
                    },
                    new Grid
                    {
                        ColumnDefinitions =
                        {
                            new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                            new ColumnDefinition { Width = GridLength.Auto }
                        },
                        Children =
                        {
                            progressBar,
                            progressText
                        }
                    },
                    elapsedText,
                    resultPanel
                }
            }
        };
        // The bar takes the star column and the percentage the auto-sized column to its right.
        Grid.SetColumn(progressBar, 0);
        Grid.SetColumn(progressText, 1);
        App.ApplyCurrentTheme(dialog);

        // These locals are shared by the handlers below. The token source lets a close cancel the
        // upload, isRunning tells Closing whether to block, and failure tells the caller whether
        // Retry applies.
        using var cancellationTokenSource = new CancellationTokenSource();
        var isRunning = true;
        Exception? failure = null;

        void HandleOpened(ContentDialog sender, ContentDialogOpenedEventArgs args)
        {
            // The task is discarded rather than awaited; RunDallasUploadAsync catches all
            // exceptions itself, so none is lost.
            _ = RunDallasUploadAsync(sender, args);
        }

        async Task RunDallasUploadAsync(ContentDialog sender, ContentDialogOpenedEventArgs args)
        {
            elapsedTimer.Start();
            try
            {
                // Progress<double> posts to the synchronization context it was created on, here
                // the UI thread from Opened, so the callback may set the bar; a report of 42.6
                // shows as "43%".
                var progress = new Progress<double>(value =>
                {
                    progressBar.Value = value;
                    progressText.Text = $"{Math.Round(value):0}%";
                });
                // ViewModel is used directly here; the method already returned when no device was
                // selected.
                await ViewModel.UploadDallasAsync(filePath, cancellationTokenSource.Token, progress);
                resultIcon.Glyph = "\uE73E";
                resultIcon.Foreground = new SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(255, 16, 124, 16));
                resultIcon.Visibility = Visibility.Visible;
                resultText.Visibility = Visibility.Visible;
                resultText.Text = Ui.DallasBatchSuccess;
                resultPanel.Visibility = Visibility.Visible;
                progressBar.Visibility = Visibility.Collapsed;
                progressText.Visibility = Visibility.Collapsed;
                // On success the primary button is disabled and blanked, which leaves Close as the
                // only button.
                sender.CloseButtonText = Ui.Close;
                sender.IsPrimaryButtonEnabled = false;
                sender.PrimaryButtonText = string.Empty;
                sender.DefaultButton = ContentDialogButton.Close;
            }
            catch (OperationCanceledException ex)
            {
                // A cancellation is shown the same way as any other failure, so it also offers
                // Retry.
                failure = ex;
                resultIcon.Glyph = "\uEA39";
                resultIcon.Foreground = new SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(255, 196, 43, 28));
                resultIcon.Visibility = Visibility.Visible;
                resultText.Visibility = Visibility.Visible;
                resultText.Text = Ui.DallasBatchFailed;
                resultPanel.Visibility = Visibility.Visible;
                progressBar.Visibility = Visibility.Collapsed;
                progressText.Visibility = Visibility.Collapsed;
                sender.PrimaryButtonText = Ui.Retry;
                sender.CloseButtonText = Ui.Close;
                sender.DefaultButton = ContentDialogButton.Primary;
            }
            catch (Exception ex)
            {
                failure = ex;
                resultIcon.Glyph = "\uEA39";
                resultIcon.Foreground = new SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(255, 196, 43, 28));
                resultIcon.Visibility = Visibility.Visible;
                resultText.Visibility = Visibility.Visible;
                resultText.Text = Ui.DallasBatchFailed;
                resultPanel.Visibility = Visibility.Visible;
                progressBar.Visibility = Visibility.Collapsed;
                progressText.Visibility = Visibility.Collapsed;
                sender.PrimaryButtonText = Ui.Retry;
                sender.CloseButtonText = Ui.Close;
                sender.DefaultButton = ContentDialogButton.Primary;
            }
            finally
            {
                elapsedTimer.Stop();
                var elapsed = DateTimeOffset.Now - startedAt;
                elapsedText.Text = Ui.Elapsed(elapsed.ToString(@"mm\:ss"));
                // Cleared last, after the result is on screen, so the next close passes through
                // HandleClosing.
                isRunning = false;
            }
        }

        // While the upload runs, closing is refused. The token is cancelled, the status text is
        // reset, and Cancelling replaces the percentage; args.Cancel keeps the dialog open until
        // the upload reaches its finally block.
        void HandleClosing(ContentDialog sender, ContentDialogClosingEventArgs args)
        {
            if (!isRunning)
            {
                return;
            }

            cancellationTokenSource.Cancel();
            uploadStateText.Text = Ui.UploadingDallasToDevice(deviceLabel);
            progressText.Text = Ui.Cancelling;
            args.Cancel = true;
        }

        dialog.Opened += HandleOpened;
        dialog.Closing += HandleClosing;

        try
        {
            // The primary button has text only after a failure, when it reads Retry, and the
            // failure check guards the reopen as well.
            var result = await dialog.ShowAsync();
            if (result == ContentDialogResult.Primary && failure != null)
            {
                await ShowDallasUploadDialogAsync(filePath);
            }
        }
        finally
        {
            // The handlers are removed only after any retry dialog has also finished, because the
            // retry is awaited inside the try.
            dialog.Opened -= HandleOpened;
            dialog.Closing -= HandleClosing;
        }
    }

    /// <summary>
    /// Follows the same flow as the Dallas dialog, but the work is the caller's uploadAction. It
    /// receives the dialog's cancellation token and a progress sink shown on a 0 to 100 scale. A
    /// Retry calls this method again with the same delegate, so the action runs once per dialog.
    /// </summary>
    private async Task ShowFirmwareUploadDialogAsync(
        string firmwareLabel,
        Func<CancellationToken, IProgress<double>, Task> uploadAction)
    {
        if (ViewModel?.SelectedDevice is null)
        {
            return;
        }

        // Unlike the Dallas dialog, there is no special label for USB devices here.
        var deviceLabel = !string.IsNullOrWhiteSpace(ViewModel.SelectedDevice.Description)
            ? ViewModel.SelectedDevice.Description
            : ViewModel.SelectedDevice.Name;

        var uploadStateText = new TextBlock
        {
            Text = Ui.UploadingFirmwareToDevice(firmwareLabel, deviceLabel),
            TextWrapping = TextWrapping.Wrap
        };
        var resultIcon = new FontIcon
        {
            FontSize = 22,
            Visibility = Visibility.Collapsed,
            VerticalAlignment = VerticalAlignment.Top
        };
        var resultText = new TextBlock
        {
            Visibility = Visibility.Collapsed,
            VerticalAlignment = VerticalAlignment.Center
        };
        var resultPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Visibility = Visibility.Collapsed,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        resultPanel.Children.Add(resultIcon);
        resultPanel.Children.Add(resultText);

        var progressBar = new ProgressBar
        {
            Minimum = 0,
            Maximum = 100,
            Value = 0,
            IsIndeterminate = false,
            Height = 6,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        var progressText = new TextBlock
        {
            Text = "0%",
            VerticalAlignment = VerticalAlignment.Center,
            Width = 44,
            TextAlignment = TextAlignment.Right
        };

        var startedAt = DateTimeOffset.Now;
        var elapsedText = new TextBlock
        {
            Text = Ui.Elapsed("00:00"),
            Opacity = 0.72,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        var elapsedTimer = DispatcherQueue.GetForCurrentThread().CreateTimer();
        elapsedTimer.Interval = TimeSpan.FromSeconds(1);
        elapsedTimer.Tick += (_, __) =>
        {
            var elapsed = DateTimeOffset.Now - startedAt;
            elapsedText.Text = Ui.Elapsed(elapsed.ToString(@"mm\:ss"));
        };

        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            CloseButtonText = Ui.Cancel,
            DefaultButton = ContentDialogButton.Close,
            Content = new StackPanel
            {
                Spacing = 12,
                MinWidth = 420,
                Children =
                {
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 12,
                        Children =
                        {
                            uploadStateText
                        }
                    },
                    new Grid
                    {
                        ColumnDefinitions =
                        {
                            new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                            new ColumnDefinition { Width = GridLength.Auto }
                        },
                        Children =
                        {
                            progressBar,
                            progressText
                        }
                    },
                    elapsedText,
                    resultPanel
                }
            }
        };
        Grid.SetColumn(progressBar, 0);
        Grid.SetColumn(progressText, 1);
        App.ApplyCurrentTheme(dialog);

        using var cancellationTokenSource = new CancellationTokenSource();
        var isRunning = true;
        Exception? failure = null;

        void HandleOpened(ContentDialog sender, ContentDialogOpenedEventArgs args)
        {
            // As in the Dallas dialog, RunUploadAsync handles every exception itself, so the
            // discarded task cannot fault unnoticed.
            _ = RunUploadAsync(sender);
        }

        async Task RunUploadAsync(ContentDialog sender)
        {
            elapsedTimer.Start();
            try
            {
                var progress = new Progress<double>(value =>
                {
                    progressBar.Value = value;
                    progressText.Text = $"{Math.Round(value):0}%";
                });
                // Whatever the delegate throws is caught below and shown as a failure with Retry.
                await uploadAction(cancellationTokenSource.Token, progress);
                resultIcon.Glyph = "\uE73E";
                resultIcon.Foreground = new SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(255, 16, 124, 16));
                resultIcon.Visibility = Visibility.Visible;
                resultText.Visibility = Visibility.Visible;
                resultText.Text = Ui.DallasBatchSuccess;
                resultPanel.Visibility = Visibility.Visible;
                progressBar.Visibility = Visibility.Collapsed;
                progressText.Visibility = Visibility.Collapsed;
                sender.CloseButtonText = Ui.Close;
                sender.IsPrimaryButtonEnabled = false;
                sender.PrimaryButtonText = string.Empty;
                sender.DefaultButton = ContentDialogButton.Close;
            }
            catch (OperationCanceledException ex)
            {
                failure = ex;
                resultIcon.Glyph = "\uEA39";
                resultIcon.Foreground = new SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(255, 196, 43, 28));
                resultIcon.Visibility = Visibility.Visible;
                resultText.Visibility = Visibility.Visible;
                resultText.Text = Ui.DallasBatchFailed;
                resultPanel.Visibility = Visibility.Visible;
                progressBar.Visibility = Visibility.Collapsed;
                progressText.Visibility = Visibility.Collapsed;
                sender.PrimaryButtonText = Ui.Retry;
                sender.CloseButtonText = Ui.Close;
                sender.DefaultButton = ContentDialogButton.Primary;
            }
            catch (Exception ex)
            {
                failure = ex;
                resultIcon.Glyph = "\uEA39";
                resultIcon.Foreground = new SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(255, 196, 43, 28));
                resultIcon.Visibility = Visibility.Visible;
                resultText.Visibility = Visibility.Visible;
                resultText.Text = Ui.DallasBatchFailed;
                resultPanel.Visibility = Visibility.Visible;
                progressBar.Visibility = Visibility.Collapsed;
                progressText.Visibility = Visibility.Collapsed;
                sender.PrimaryButtonText = Ui.Retry;
                sender.CloseButtonText = Ui.Close;
                sender.DefaultButton = ContentDialogButton.Primary;
            }
            finally
            {
                elapsedTimer.Stop();
                var elapsed = DateTimeOffset.Now - startedAt;
                elapsedText.Text = Ui.Elapsed(elapsed.ToString(@"mm\:ss"));
                isRunning = false;
            }
        }

        // Same rule as in the Dallas dialog: a close during the run only cancels, and the dialog
        // stays open until RunUploadAsync sets isRunning to false.
        void HandleClosing(ContentDialog sender, ContentDialogClosingEventArgs args)
        {
            if (!isRunning)
            {
                return;
            }

            cancellationTokenSource.Cancel();
            uploadStateText.Text = Ui.UploadingFirmwareToDevice(firmwareLabel, deviceLabel);
            progressText.Text = Ui.Cancelling;
            args.Cancel = true;
        }

        dialog.Opened += HandleOpened;
        dialog.Closing += HandleClosing;

        try
        {
            var result = await dialog.ShowAsync();
            if (result == ContentDialogResult.Primary && failure != null)
            {
                // The same label and delegate are reused, so the retry repeats exactly the same
                // upload.
                await ShowFirmwareUploadDialogAsync(firmwareLabel, uploadAction);
            }
        }
        finally
        {
            dialog.Opened -= HandleOpened;
            dialog.Closing -= HandleClosing;
        }
    }

    /// <summary>
    /// Runs a background firmware upgrade for a given version number in a modal dialog. No progress
    /// is reported, so an active ProgressRing takes the place of the bar. Cancellation on close,
    /// the result line and Retry work as in the upload dialogs.
    /// </summary>
    private async Task ShowFirmwareBackgroundUpgradeDialogAsync(string firmwareLabel, uint versionNumber)
    {
        if (ViewModel?.SelectedDevice is null)
        {
            return;
        }

        var deviceLabel = !string.IsNullOrWhiteSpace(ViewModel.SelectedDevice.Description)
            ? ViewModel.SelectedDevice.Description
            : ViewModel.SelectedDevice.Name;
        // Invariant culture keeps the version text the same under every system culture.
        var versionLabel = versionNumber.ToString(CultureInfo.InvariantCulture);
        var uploadStateText = new TextBlock
        {
            Text = Ui.UploadingFirmwareBackgroundUpgradeToDevice(versionLabel, deviceLabel),
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center
        };
        var progressRing = new ProgressRing
        {
            Width = 28,
            Height = 28,
            IsActive = true,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        var resultIcon = new FontIcon
        {
            FontSize = 22,
            Visibility = Visibility.Collapsed,
            VerticalAlignment = VerticalAlignment.Top
        };
        var resultText = new TextBlock
        {
            Visibility = Visibility.Collapsed,
            VerticalAlignment = VerticalAlignment.Center
        };
        var resultPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Visibility = Visibility.Collapsed,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        resultPanel.Children.Add(resultIcon);
        resultPanel.Children.Add(resultText);

        var startedAt = DateTimeOffset.Now;
        var elapsedText = new TextBlock
        {
            Text = Ui.Elapsed("00:00"),
            Opacity = 0.72,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        var elapsedTimer = DispatcherQueue.GetForCurrentThread().CreateTimer();
        elapsedTimer.Interval = TimeSpan.FromSeconds(1);
        elapsedTimer.Tick += (_, __) =>
        {
            var elapsed = DateTimeOffset.Now - startedAt;
            elapsedText.Text = Ui.Elapsed(elapsed.ToString(@"mm\:ss"));
        };

        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            CloseButtonText = Ui.Cancel,
            DefaultButton = ContentDialogButton.Close,
            Content = new StackPanel
            {
                Spacing = 12,
                MinWidth = 420,
                Children =
                {
                    uploadStateText,
                    progressRing,
                    elapsedText,
                    resultPanel
                }
            }
        };
        App.ApplyCurrentTheme(dialog);

        using var cancellationTokenSource = new CancellationTokenSource();
        var isRunning = true;
        Exception? failure = null;

        void HandleOpened(ContentDialog sender, ContentDialogOpenedEventArgs args)
        {
            _ = RunUploadAsync(sender);
        }

        async Task RunUploadAsync(ContentDialog sender)
        {
            elapsedTimer.Start();
            try
            {
                // Only the label, version number and token go to the view model; there is no
                // progress argument.
                await ViewModel.ExecuteFirmwareBackgroundUpgradeAsync(firmwareLabel, versionNumber, cancellationTokenSource.Token);
                // The ring is stopped and collapsed in every outcome, so only the result line
                // remains.
                progressRing.IsActive = false;
                progressRing.Visibility = Visibility.Collapsed;
                resultIcon.Glyph = "\uE73E";
                resultIcon.Foreground = new SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(255, 16, 124, 16));
                resultIcon.Visibility = Visibility.Visible;
                resultText.Visibility = Visibility.Visible;
                resultText.Text = Ui.DallasBatchSuccess;
                resultPanel.Visibility = Visibility.Visible;
                sender.CloseButtonText = Ui.Close;
                sender.IsPrimaryButtonEnabled = false;
                sender.PrimaryButtonText = string.Empty;
                sender.DefaultButton = ContentDialogButton.Close;
            }
            catch (OperationCanceledException ex)
            {
                failure = ex;
                progressRing.IsActive = false;
                progressRing.Visibility = Visibility.Collapsed;
                resultIcon.Glyph = "\uEA39";
                resultIcon.Foreground = new SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(255, 196, 43, 28));
                resultIcon.Visibility = Visibility.Visible;
                resultText.Visibility = Visibility.Visible;
                resultText.Text = Ui.DallasBatchFailed;
                resultPanel.Visibility = Visibility.Visible;
                sender.PrimaryButtonText = Ui.Retry;
                sender.CloseButtonText = Ui.Close;
                sender.DefaultButton = ContentDialogButton.Primary;
            }
            catch (Exception ex)
            {
                failure = ex;
                progressRing.IsActive = false;
                progressRing.Visibility = Visibility.Collapsed;
                resultIcon.Glyph = "\uEA39";
                resultIcon.Foreground = new SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(255, 196, 43, 28));
                resultIcon.Visibility = Visibility.Visible;
                resultText.Visibility = Visibility.Visible;
                resultText.Text = Ui.DallasBatchFailed;
                resultPanel.Visibility = Visibility.Visible;
                sender.PrimaryButtonText = Ui.Retry;
                sender.CloseButtonText = Ui.Close;
                sender.DefaultButton = ContentDialogButton.Primary;
            }
            finally
            {
                elapsedTimer.Stop();
                var elapsed = DateTimeOffset.Now - startedAt;
                elapsedText.Text = Ui.Elapsed(elapsed.ToString(@"mm\:ss"));
                isRunning = false;
            }
        }

        void HandleClosing(ContentDialog sender, ContentDialogClosingEventArgs args)
        {
            if (!isRunning)
            {
                return;
            }

            // Unlike the upload dialogs, there is no percentage text to replace with Cancelling;
            // only the status line is reset.
            cancellationTokenSource.Cancel();
            uploadStateText.Text = Ui.UploadingFirmwareBackgroundUpgradeToDevice(versionLabel, deviceLabel);
            args.Cancel = true;
        }

        dialog.Opened += HandleOpened;
        dialog.Closing += HandleClosing;

        try
        {
            var result = await dialog.ShowAsync();
            if (result == ContentDialogResult.Primary && failure != null)
            {
                // Retry reopens the dialog with the same label and version number.
                await ShowFirmwareBackgroundUpgradeDialogAsync(firmwareLabel, versionNumber);
            }
        }
        finally
        {
            dialog.Opened -= HandleOpened;
            dialog.Closing -= HandleClosing;
        }
    }
}
