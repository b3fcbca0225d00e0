/*
 * Runs an advanced get or set operation chosen in the view model, either on one device or as a
 * batch job over the remote devices selected in the main window's device tree. Set first prompts
 * for a value in a dialog. The dialog is prefilled with the last value entered for that
 * operation's Pid, or with a zero-filled default. For one Pid it may also fetch a recent version
 * to suggest, or warn that the batch selection mixes device families. Both buttons route the same
 * way: with multi-select on, a batch panel over distinct remote devices; otherwise, with a
 * selected device, a cancelable operation with a 20-second timeout; otherwise a direct view-model
 * call.
 */
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using TorveNia.Models;
using TorveNia.Services;
using TorveNia.ViewModels;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;

namespace TorveNia.Views
{
    public sealed partial class AdvancedTab : UserControl
    {
        /// <summary>
        /// Pid whose set prompt gets the recent-version lookup or the mixed-family warning.
        /// </summary>
        private const uint ConfigurationVersionPid = 11;
        /// <summary>
        /// Shown instead of the version hint when the selected remote batch devices report more
        /// than one family code.
        /// </summary>
        private const string MixedFamilyWarningText = "Wybrano różne typy urządzeń do wgrania tej samej wersji konfiguracji. To niebezpieczne";

        /// <summary>
        /// Registered so XAML can bind the view model; it defaults to null, which is why every
        /// handler checks it first.
        /// </summary>
        public static readonly DependencyProperty ViewModelProperty =
            DependencyProperty.Register(nameof(ViewModel), typeof(MainViewModel), typeof(AdvancedTab), new PropertyMetadata(null));

        public MainViewModel? ViewModel
        {
            get => (MainViewModel?)GetValue(ViewModelProperty);
            set => SetValue(ViewModelProperty, value);
        }

        /// <summary>
        /// Compiled bindings read the texts through this property, so they need Bindings.Update to
        /// pick up a language switch.
        /// </summary>
        public UiTextCatalog Ui => UiLanguageService.Instance.Texts;

        public AdvancedTab()
        {
            InitializeComponent();
            Loaded += AdvancedTab_Loaded;
            UiLanguageService.Instance.LanguageChanged += UiLanguageService_LanguageChanged;
        }

        private void AdvancedTab_Loaded(object sender, RoutedEventArgs e)
        {
            // Refreshes compiled bindings once the control is in the tree, so values assigned
            // before load appear.
            Bindings.Update();
        }
        private void UiLanguageService_LanguageChanged(object? sender, EventArgs e)
        {
            // Queued on this control's dispatcher because compiled bindings must be updated on the
            // UI thread.
            DispatcherQueue.TryEnqueue(Bindings.Update);
        }

        private async void SetButton_Click(object sender, RoutedEventArgs e)
        {
            // Without a view model and a selected operation there is nothing to run.
            if (ViewModel?.SelectedAdvancedOperation is not { } operation)
                return;

            try
            {
                // Operations that don't support set run at once, with no prompt, no batch routing
                // and no timeout wrapper.
                if (!operation.SupportsSet)
                {
                    await ViewModel.ExecuteAdvancedSetAsync();
                    return;
                }

                // A null result means the dialog was cancelled, so nothing runs.
                var input = await PromptForAdvancedValueAsync(operation);
                if (input is null)
                    return;

                // Stored before routing, so the value is offered again next time even if no
                // devices are selected or the run fails.
                RememberAdvancedSetInput(operation, input);
                if (App.CurrentWindow is MainWindow mainWindow && mainWindow.IsDeviceTreeMultiSelectEnabled)
                {
                    var devices = GetDistinctRemoteDevices(mainWindow);
                    if (devices.Count == 0)
                    {
                        ViewModel.StatusText = "Select one or more remote devices in Device explorer first.";
                        return;
                    }

                    // The batch panel supplies each device's cancellation token and progress
                    // reporter; the lambda captures the operation and the entered value.
                    var batchPanel = new BatchJobPanel(
                        mainWindow,
                        $"{Ui.AdvancedSet} {operation.Name}",
                        devices,
                        (device, token, progress) => ViewModel.ExecuteAdvancedBatchSetAsync(device, operation, input, token, progress));
                    await mainWindow.ShowBatchJobAsync(batchPanel);
                    return;
                }

                if (App.CurrentWindow is MainWindow singleMainWindow && ViewModel.SelectedDevice is not null)
                {
                    await singleMainWindow.ShowCancelableOperationAsync(
                        Ui.AdvancedSet,
                        $"Executing {operation.Name}...",
                        _ => ViewModel.ExecuteAdvancedSetAsync(input),
                        TimeSpan.FromSeconds(20));
                    return;
                }

                // Reached when there is no main window or no selected device; it runs without the
                // progress dialog or timeout.
                await ViewModel.ExecuteAdvancedSetAsync(input);
            }
            catch (Exception ex)
            {
                // Any exception from the prompt or the run becomes status text, because an
                // exception leaving an async void handler would be raised on the UI context.
                ViewModel.StatusText = ex.Message;
            }
        }

        /// <summary>
        /// Returns the box text when OK is pressed, and null when the dialog is cancelled or
        /// closed.
        /// </summary>
        private async Task<string?> PromptForAdvancedValueAsync(AdvancedOperationDefinition operation)
        {
            var inputBox = new TextBox
            {
                PlaceholderText = operation.InputHint,
                Text = GetDefaultInput(operation)
            };
            // Once the box loads, its text is focused and selected so typing replaces the default.
            inputBox.Loaded += InputBox_Loaded;
            var hintPanel = CreateAdvancedSetHintPanel();
            // Started before the dialog opens so a looked-up value can fill the box while it is
            // shown. The initial text is passed so the lookup can tell whether the user has since
            // edited it.
            StartAdvancedSetDefaultLookup(operation, inputBox, hintPanel, inputBox.Text);

            var dialog = new ContentDialog
            {
                XamlRoot = XamlRoot,
                Title = operation.Name,
                PrimaryButtonText = Ui.Ok,
                CloseButtonText = Ui.Cancel,
                DefaultButton = ContentDialogButton.Primary,
                Content = new StackPanel
                {
                    Spacing = 8,
                    Children =
                    {
                        new TextBlock
                        {
                            Text = operation.InputHint,
                            TextWrapping = TextWrapping.Wrap
                        },
                        inputBox,
                        hintPanel
                    }
                }
            };
            App.ApplyCurrentTheme(dialog);

            var result = await dialog.ShowAsync();
            // The handler normally removes itself on first load; this covers the case where it
            // never ran.
            inputBox.Loaded -= InputBox_Loaded;
            return result == ContentDialogResult.Primary
                ? inputBox.Text
                : null;
        }

        private void InputBox_Loaded(object sender, RoutedEventArgs e)
        {
            if (sender is not TextBox inputBox)
                return;

            // Detaching makes the focus-and-select run once only, even if the box loads again.
            inputBox.Loaded -= InputBox_Loaded;
            // Queued rather than run inline, so focus and selection happen after the current load
            // pass.
            DispatcherQueue.TryEnqueue(() =>
            {
                inputBox.Focus(FocusState.Programmatic);
                inputBox.SelectAll();
            });
        }

        private StackPanel CreateAdvancedSetHintPanel()
        {
            // Child 0 must stay the icon and child 1 the text, because SetAdvancedSetHint finds
            // them by index. The panel stays collapsed until a hint is set.
            return new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                MaxWidth = 420,
                Visibility = Visibility.Collapsed,
                Children =
                {
                    new FontIcon
                    {
                        FontSize = 14,
                        VerticalAlignment = VerticalAlignment.Center
                    },
                    new TextBlock
                    {
                        MaxWidth = 390,
                        TextWrapping = TextWrapping.Wrap,
                        VerticalAlignment = VerticalAlignment.Center
                    }
                }
            };
        }

        private void StartAdvancedSetDefaultLookup(
            AdvancedOperationDefinition operation,
            TextBox inputBox,
            StackPanel hintPanel,
            string initialInput)
        {
            // Only the configuration-version Pid gets a hint or lookup.
            if (operation.Pid != ConfigurationVersionPid ||
                ViewModel is null)
            {
                return;
            }

            // The mixed-family warning takes precedence and suppresses the lookup entirely.
            if (TryGetMixedBatchFamilyWarningDevice(out var firstBatchDevice))
            {
                SetAdvancedSetHint(hintPanel, "\uE7BA", Colors.DarkOrange, MixedFamilyWarningText);
                return;
            }

            // The first batch device is null when multi-select is off or no remote device is
            // selected; the single selected device is used then.
            var device = firstBatchDevice ?? ViewModel.SelectedDevice;
            if (device is null)
                return;

            // Not awaited, so the dialog opens at once; the task catches its own exceptions.
            _ = LoadRecentConfigurationVersionAsync(device, inputBox, hintPanel, initialInput);
        }

        private async Task LoadRecentConfigurationVersionAsync(
            DeviceSummary device,
            TextBox inputBox,
            StackPanel hintPanel,
            string initialInput)
        {
            try
            {
                if (ViewModel is null)
                    return;

                var version = await ViewModel.GetRecentRepositoryFirmwareVersionAsync(device);
                // With no version available the input stays as it was and the hint stays hidden.
                if (!version.HasValue)
                    return;

                // Invariant culture keeps the number free of locale-specific formatting.
                var versionText = version.Value.ToString(CultureInfo.InvariantCulture);
                // The text is only replaced if it still equals the initial text. For example, if
                // the box started at "0" and the user typed "5", it stays "5" and only the hint
                // appears.
                if (string.Equals(inputBox.Text, initialInput, StringComparison.Ordinal))
                {
                    inputBox.Text = versionText;
                    inputBox.SelectAll();
                }

                SetAdvancedSetHint(
                    hintPanel,
                    "\uE946",
                    Colors.DodgerBlue,
                    "Ostatnia dostępna wersja: " + versionText);
            }
            catch
            {
                // The hint is best-effort; the editable input already contains a safe fallback.
            }
        }

        /// <summary>
        /// Returns true only when multi-select is on and the distinct remote devices carry at least
        /// two different family codes. The out value is the first distinct remote device, or null.
        /// </summary>
        private bool TryGetMixedBatchFamilyWarningDevice(out DeviceSummary? firstBatchDevice)
        {
            firstBatchDevice = null;
            if (App.CurrentWindow is not MainWindow mainWindow ||
                !mainWindow.IsDeviceTreeMultiSelectEnabled)
            {
                return false;
            }

            // Same filtering and deduplication as GetDistinctRemoteDevices, but local devices are
            // not deselected, since this only feeds a hint.
            var selectedDevices = mainWindow
                .GetSelectedDevices()
                .Where(device => device.ConnectionKind == ConnectionKind.RemoteServer)
                .GroupBy(device => (device.DeviceId, device.ConnectionKind))
                .Select(group => group.First())
                .ToList();

            firstBatchDevice = selectedDevices.FirstOrDefault();
            // Take(2) stops after a second distinct code. For example, codes A, A, B give distinct
            // A and B, so the count is 2 and the result is true.
            return selectedDevices
                .Select(device => device.FamilyCode)
                .Distinct()
                .Take(2)
                .Count() > 1;
        }

        private static void SetAdvancedSetHint(StackPanel hintPanel, string glyph, Windows.UI.Color color, string text)
        {
            // Index lookups with type checks leave a missing or differently typed child untouched
            // instead of throwing.
            if (hintPanel.Children.ElementAtOrDefault(0) is FontIcon icon)
            {
                icon.Glyph = glyph;
                icon.Foreground = new SolidColorBrush(color);
            }

            if (hintPanel.Children.ElementAtOrDefault(1) is TextBlock textBlock)
            {
                textBlock.Text = text;
                textBlock.Foreground = new SolidColorBrush(color);
            }

            hintPanel.Visibility = Visibility.Visible;
        }

        private string GetDefaultInput(AdvancedOperationDefinition operation)
        {
            // Operations without a Pid are never remembered, so they always get the suggested
            // input.
            return operation.Pid is { } pid && _advancedSetInputsByPid.TryGetValue(pid, out var input)
                ? input
                : GetSuggestedInput(operation);
        }

        private void RememberAdvancedSetInput(AdvancedOperationDefinition operation, string input)
        {
            if (operation.Pid is { } pid)
                _advancedSetInputsByPid[pid] = input;
        }

        private static string GetSuggestedInput(AdvancedOperationDefinition operation)
        {
            // For InputCount 3 this gives "0,0,0"; zero or negative gives an empty string.
            return operation.InputCount <= 0
                ? string.Empty
                : string.Join(",", Enumerable.Repeat("0", operation.InputCount));
        }

        /// <summary>
        /// Held per control instance, so remembered inputs are lost when the tab is recreated.
        /// </summary>
        private readonly Dictionary<uint, string> _advancedSetInputsByPid = new();

        /// <summary>
        /// Mirrors the set routing, but reads need no prompt and no remembered input.
        /// </summary>
        private async void GetButton_Click(object sender, RoutedEventArgs e)
        {
            if (ViewModel?.SelectedAdvancedOperation is not { } operation)
                return;

            if (App.CurrentWindow is MainWindow mainWindow && mainWindow.IsDeviceTreeMultiSelectEnabled)
            {
                var devices = GetDistinctRemoteDevices(mainWindow);
                if (devices.Count == 0)
                {
                    ViewModel.StatusText = "Select one or more remote devices in Device explorer first.";
                    return;
                }

                var batchPanel = new BatchJobPanel(
                    mainWindow,
                    $"{Ui.AdvancedGet} {operation.Name}",
                    devices,
                    (device, token, progress) => ViewModel.ExecuteAdvancedBatchGetAsync(device, operation, token, progress));
                await mainWindow.ShowBatchJobAsync(batchPanel);
                return;
            }

            if (App.CurrentWindow is MainWindow singleMainWindow && ViewModel.SelectedDevice is not null)
            {
                await singleMainWindow.ShowCancelableOperationAsync(
                    Ui.AdvancedGet,
                    $"Reading {operation.Name}...",
                    _ => ViewModel.ExecuteAdvancedGetAsync(),
                    TimeSpan.FromSeconds(20));
                return;
            }

            await ViewModel.ExecuteAdvancedGetAsync();
        }

        /// <summary>
        /// Has a side effect: non-remote devices are deselected in the tree before the remote list
        /// is built.
        /// </summary>
        private static IReadOnlyList<DeviceSummary> GetDistinctRemoteDevices(MainWindow mainWindow)
        {
            var selectedDevices = mainWindow.GetSelectedDevices();
            var localDevices = selectedDevices
                .Where(device => device.ConnectionKind != ConnectionKind.RemoteServer)
                .ToList();
            if (localDevices.Count > 0)
                mainWindow.DeselectDevices(localDevices);

            // Deduplicates by device id and connection kind, so a device selected twice in the
            // tree is run once.
            return selectedDevices
                .Where(device => device.ConnectionKind == ConnectionKind.RemoteServer)
                .GroupBy(device => (device.DeviceId, device.ConnectionKind))
                .Select(group => group.First())
                .ToList();
        }

        private void ClearButton_Click(object sender, RoutedEventArgs e)
        {
            ViewModel?.ClearAdvancedLog();
        }

        private void AdvancedLogTextBlock_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Keeps the log scrolled to its end as text grows; the final argument jumps without
            // animation.
            if (AdvancedLogScrollViewer.ScrollableHeight > 0)
            {
                AdvancedLogScrollViewer.ChangeView(
                    null,
                    AdvancedLogScrollViewer.ScrollableHeight,
                    null,
                    true);
            }
        }
    }
}
