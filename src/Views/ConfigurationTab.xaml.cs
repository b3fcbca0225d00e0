/*
 * Turns the toolbar, menu and row events of the configuration tab into calls on a MainViewModel,
 * and into dialogs and panels hosted by the main window. The view model comes in through a
 * dependency property. Its PropertyChanged event and the UI language service's LanguageChanged
 * event both lead to SyncConfigurationToolbar, which copies button labels, localized texts and
 * Merge/Replace check states onto named XAML elements. Device actions such as restart, disconnect,
 * write and transport mode have three routes. With multi-select on, they run as a batch job over
 * the de-duplicated device tree selection. Otherwise they run as a cancelable operation on the
 * selected device, or directly on the view model when there is no main window or selected device.
 * Import and export go through a repository panel or an XML file picker, depending on the view
 * model's source mode.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Input;
using TorveNia.Models;
using TorveNia.Services;
using TorveNia.ViewModels;
using WinRT.Interop;
using Windows.Storage.Pickers;
using Windows.System;
using System.Collections.Generic;
using System.ComponentModel;
using WinUIColors = Microsoft.UI.Colors;

namespace TorveNia.Views;

public sealed partial class ConfigurationTab : UserControl
{
	/// <summary>
	/// The open and save pickers share this SettingsIdentifier, so both keep one remembered picker
	/// state between uses.
	/// </summary>
	private const string ConfigurationFilePickerSettingsId = "ConfigurationFilePicker";

	/// <summary>
	/// When the value changes, OnViewModelChanged moves the PropertyChanged subscription from the
	/// old view model to the new one. The tab therefore reacts only to the view model currently
	/// assigned.
	/// </summary>
	public static readonly DependencyProperty ViewModelProperty =
		DependencyProperty.Register(
			nameof(ViewModel),
			typeof(MainViewModel),
			typeof(ConfigurationTab),
			new PropertyMetadata(null, OnViewModelChanged));

	/// <summary>
	/// Decides whether an entry can be edited in a dialog and runs that dialog; OpenEditorAsync
	/// uses it for every entry except the access key parameter.
	/// </summary>
	private readonly ConfigurationDialogService _configurationDialogService = new();
	/// <summary>
	/// Holds the filter last typed in the repository import panel. The panel's callback writes it
	/// back, and the next import panel starts from it, so the filter survives between openings.
	/// Export panels start with an empty filter instead.
	/// </summary>
	private string _lastRepositoryImportFilter = string.Empty;

		public ConfigurationTab()
		{
			InitializeComponent();
			// Loaded applies the details toggle's starting state and the localized texts once the
			// named elements from XAML exist.
			Loaded += ConfigurationTab_Loaded;
			UiLanguageService.Instance.LanguageChanged += UiLanguageService_LanguageChanged;
		}

		private void UiLanguageService_LanguageChanged(object? sender, EventArgs e)
		{
			// The refresh is queued on this control's DispatcherQueue, so it runs on the UI thread
			// whichever thread raised the event. Bindings.Update re-evaluates the x:Bind
			// expressions that read Ui, and SyncConfigurationToolbar re-applies the texts that are
			// set from code.
			_ = DispatcherQueue.TryEnqueue(() =>
			{
				Bindings.Update();
				SyncConfigurationToolbar();
			});
		}

		public MainViewModel? ViewModel
		{
			get => (MainViewModel?)GetValue(ViewModelProperty);
			set => SetValue(ViewModelProperty, value);
		}

	/// <summary>
	/// Resolved on each read against the language service's current Texts, so reads after a
	/// language change return the new catalog.
	/// </summary>
	public UiTextCatalog Ui => UiLanguageService.Instance.Texts;

		private static void OnViewModelChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			var tab = (ConfigurationTab)d;
			if (e.OldValue is INotifyPropertyChanged oldNotifier)
			{
				oldNotifier.PropertyChanged -= tab.ViewModel_PropertyChanged;
			}

			if (e.NewValue is INotifyPropertyChanged newNotifier)
			{
				newNotifier.PropertyChanged += tab.ViewModel_PropertyChanged;
			}

			// Runs even when the new value is null; SyncConfigurationToolbar then returns at once.
			tab.SyncConfigurationToolbar();
		}

		private void ConfigurationTab_Loaded(object sender, RoutedEventArgs e)
		{
			// IsChecked is a nullable bool, so both null and false collapse the panel.
			SetDetailsPanelVisible(DetailsPanelToggleButton?.IsChecked == true);
			SyncConfigurationToolbar();
		}

		private void DetailsPanelToggleButton_Checked(object sender, RoutedEventArgs e)
		{
			SetDetailsPanelVisible(true);
		}

		private void DetailsPanelToggleButton_Unchecked(object sender, RoutedEventArgs e)
		{
			SetDetailsPanelVisible(false);
		}

		private void ViewModel_PropertyChanged(object? sender, PropertyChangedEventArgs e)
		{
			// Only these property names lead to a toolbar refresh; any other change leaves the
			// code-set labels and check states as they are.
			if (e.PropertyName is nameof(MainViewModel.ConfigurationWriteButtonText)
				or nameof(MainViewModel.ConfigurationImportButtonText)
				or nameof(MainViewModel.SelectedConfigurationWriteMode)
				or nameof(MainViewModel.SelectedConfigurationImportMode)
				or nameof(MainViewModel.SelectedUdpMode))
			{
				SyncConfigurationToolbar();
			}
		}

		private async void AddButton_Click(object sender, RoutedEventArgs e)
		{
			if (ViewModel is null)
			{
				return;
			}

			var options = ViewModel.GetConfigurationAddOptions();
			var suggestedOption = ViewModel.GetSuggestedConfigurationAddOption(options);
			// The dialog gets ViewModel.AddConfiguration as its callback, so the view model
			// changes from inside the dialog. This handler only builds the dialog and shows it.
			var dialog = new ConfigurationAddDialog(options, suggestedOption, ViewModel.AddConfiguration);
			// The dialog is shown only when the current window is a MainWindow.
			if (App.CurrentWindow is MainWindow mainWindow)
			{
				await mainWindow.ShowConfigurationAddAsync(dialog);
			}
		}

		private async void ClearButton_Click(object sender, RoutedEventArgs e)
		{
			if (ViewModel is not null)
			{
				await ViewModel.ClearConfigurationAsync();
			}
		}

		/// <summary>
		/// Picks a route in priority order: a batch over the multi-selected devices, then a
		/// cancelable dialog for the selected device, and finally a plain call on the view model.
		/// </summary>
		private async void RestartButton_Click(object sender, RoutedEventArgs e)
		{
			if (ViewModel is null)
			{
				return;
			}

			if (App.CurrentWindow is MainWindow batchRestartWindow && batchRestartWindow.IsDeviceTreeMultiSelectEnabled)
			{
				var selectedDevices = GetDistinctSelectedDevices(batchRestartWindow);
				// An empty multi-selection only sets a status message. It does not fall back to
				// the single selected device, even when one exists.
				if (selectedDevices.Count == 0)
				{
					ViewModel.StatusText = "Select one or more devices in Device explorer first.";
					return;
				}

				// BatchJobPanel calls the delegate once per device with its own cancellation token
				// and progress reporter; the view model does the per-device restart.
				var batchPanel = new BatchJobPanel(
					batchRestartWindow,
					Ui.ConfigurationRestart,
					selectedDevices,
					(device, cancellationToken, progress) => ViewModel.RestartDeviceBatchItemAsync(device, cancellationToken, progress));
				await batchRestartWindow.ShowBatchJobAsync(batchPanel);
				return;
			}

			if (App.CurrentWindow is MainWindow mainWindow && ViewModel.SelectedDevice is not null)
			{
				await mainWindow.ShowCancelableOperationAsync(
					Ui.ConfigurationRestart,
					Ui.RestartingDevice(ViewModel.SelectedDevice.Name),
					ViewModel.RestartDeviceAsync,
					TimeSpan.FromSeconds(20));
				return;
			}

			// Reached when the current window is not a MainWindow or no device is selected, so the
			// restart runs without a progress dialog.
			await ViewModel.RestartDeviceAsync();
		}

		private async void DisconnectButton_Click(object sender, RoutedEventArgs e)
		{
			if (ViewModel is null)
			{
				return;
			}

			if (App.CurrentWindow is MainWindow batchWindow && batchWindow.IsDeviceTreeMultiSelectEnabled)
			{
				// Only RemoteServer devices qualify for a batch disconnect. For example, with
				// three devices selected and one of them remote, the batch has one item. If none
				// is remote, the selection counts as empty.
				var selectedDevices = GetDistinctSelectedDevices(batchWindow)
					.Where(device => device.ConnectionKind == ConnectionKind.RemoteServer)
					.ToList();
				if (selectedDevices.Count == 0)
				{
					ViewModel.StatusText = "Select one or more remote devices in Device explorer first.";
					return;
				}

				var batchPanel = new BatchJobPanel(
					batchWindow,
					Ui.ConfigurationDisconnect,
					selectedDevices,
					(device, cancellationToken, progress) => ViewModel.DisconnectRemoteDeviceBatchItemAsync(device, cancellationToken, progress));
				await batchWindow.ShowBatchJobAsync(batchPanel);
				return;
			}

			// Unlike restart, the single-device disconnect has no cancelable dialog around it.
			await ViewModel.DisconnectRemoteDeviceAsync();
		}
		private async void ReadButton_Click(object sender, RoutedEventArgs e)
			{
				if (ViewModel is not null)
				{
					// The cancelable dialog is used only when a MainWindow and a selected device
					// both exist; otherwise the read runs directly.
					if (App.CurrentWindow is MainWindow mainWindow && ViewModel.SelectedDevice is not null)
					{
						await mainWindow.ShowCancelableOperationAsync(
							Ui.ConfigurationRead,
							Ui.LoadingConfiguration(),
							ViewModel.ReadConfigurationAsync,
							TimeSpan.FromSeconds(36));
					}
						else
							{
								await ViewModel.ReadConfigurationAsync();
							}
					}
				}

			private async void WriteButton_Click(SplitButton sender, SplitButtonClickEventArgs args)
			{
				if (ViewModel is null)
				{
					return;
				}

				// The warning confirmation comes before both the batch route and the single route.
				// Declining it, or having no XamlRoot, stops the write entirely.
				var shouldContinue = await ConfirmConfigurationWarningsAsync();
				if (!shouldContinue)
				{
					return;
				}

				if (App.CurrentWindow is MainWindow batchWriteWindow && batchWriteWindow.IsDeviceTreeMultiSelectEnabled)
				{
					// A batch write is allowed only when the write mode is exactly "Merge",
					// compared ordinally. Any other mode string, including Replace, stops the
					// batch here with a status message.
					if (!string.Equals(ViewModel.SelectedConfigurationWriteMode, "Merge", StringComparison.Ordinal))
					{
						ViewModel.StatusText = "Batch configuration write is available only in Merge mode.";
						return;
					}

					// Removes duplicates in the same way as GetDistinctSelectedDevices: devices
					// sharing both DeviceId and ConnectionKind collapse to their first occurrence.
					var selectedDevices = batchWriteWindow.GetSelectedDevices()
						.GroupBy(device => (device.DeviceId, device.ConnectionKind))
						.Select(group => group.First())
						.ToList();
					if (selectedDevices.Count == 0)
					{
						ViewModel.StatusText = "Select one or more devices in Device explorer first.";
						return;
					}

					// The batch title joins the write label with the Merge label. The report line
					// shows the configuration source name, or the new-configuration text when that
					// name is blank or whitespace.
					var batchPanel = new BatchJobPanel(
						batchWriteWindow,
						Ui.ConfigurationWrite + " (" + Ui.Merge + ")",
						selectedDevices,
						(device, cancellationToken, progress) => ViewModel.WriteConfigurationBatchItemAsync(device, cancellationToken, progress),
						[new BatchJobPanel.BatchJobReportLine(
							Ui.BatchJobConfiguration,
							string.IsNullOrWhiteSpace(ViewModel.ConfigurationSourceName) ? Ui.BatchJobNewConfiguration : ViewModel.ConfigurationSourceName)]);
					await batchWriteWindow.ShowBatchJobAsync(batchPanel);
					return;
				}

				var mainWindow = App.CurrentWindow as MainWindow;
				if (mainWindow is not null && ViewModel.SelectedDevice is not null)
				{
					await mainWindow.ShowCancelableOperationAsync(
						Ui.ConfigurationWrite,
						Ui.WritingConfiguration(),
						ViewModel.WriteConfigurationAsync,
						TimeSpan.FromSeconds(36));
					return;
				}

				await ViewModel.WriteConfigurationAsync();
			}

		/// <summary>
		/// Returns true when there are no warnings, so writes without warnings never show a dialog.
		/// Returns false when no XamlRoot is available, so a write with warnings is stopped rather
		/// than run without confirmation.
		/// </summary>
		private async Task<bool> ConfirmConfigurationWarningsAsync()
		{
			if (ViewModel is null || ViewModel.ConfigurationWarnings.Count == 0)
			{
				return true;
			}

			if (XamlRoot is null)
			{
				return false;
			}

			// DefaultButton is Close, so pressing Enter cancels the write, and the dialog states
			// how many warnings there are.
			var dialog = new ContentDialog
			{
				Title = Ui.ConfigurationWarningsLabel,
				Content = Ui.ConfigurationWriteWarningsConfirmation(ViewModel.ConfigurationWarnings.Count),
				PrimaryButtonText = Ui.ConfigurationWrite,
				CloseButtonText = Ui.Cancel,
				DefaultButton = ContentDialogButton.Close,
				XamlRoot = XamlRoot,
			};
			App.ApplyCurrentTheme(dialog);

			// Only the primary button counts as consent. Closing the dialog, for example with
			// Escape, gives a different result and returns false.
			return await dialog.ShowAsync() == ContentDialogResult.Primary;
		}

		private async void ModeButton_Click(object sender, RoutedEventArgs e)
		{
			if (ViewModel is null || XamlRoot is null)
			{
				return;
			}

			var mainWindow = App.CurrentWindow as MainWindow;
			// Batch mode applies only when multi-select is on and at least one remote device is
			// selected. With multi-select on but no remote devices, the dialog falls back to
			// single-device mode with an editable IMEI box.
			var batchDevices = (mainWindow?.IsDeviceTreeMultiSelectEnabled ?? false)
				? GetDistinctSelectedDevices(mainWindow).Where(device => device.ConnectionKind == ConnectionKind.RemoteServer).ToList()
				: new List<DeviceSummary>();
			var isBatchMode = batchDevices.Count > 0;

			// In batch mode the box is disabled and shows the all-selected-devices text. Its
			// content is then neither validated nor passed on.
			var imeiBox = new TextBox
			{
				MinWidth = 260,
				Text = isBatchMode ? Ui.ConfigurationModeAllSelectedDevices : ViewModel.GetSuggestedConfigurationTransportModeImei(),
				IsEnabled = !isBatchMode,
			};
			// The shared GroupName makes the three radio buttons mutually exclusive.
			var tcpRadio = new RadioButton
			{
				Content = Ui.Tcp,
				GroupName = "ConfigurationTransportModeDialog",
				IsChecked = string.Equals(ViewModel.SelectedUdpMode, "TCP", StringComparison.Ordinal),
			};
			var udpRadio = new RadioButton
			{
				Content = Ui.Udp,
				GroupName = "ConfigurationTransportModeDialog",
				IsChecked = string.Equals(ViewModel.SelectedUdpMode, "UDP", StringComparison.Ordinal),
			};
			var noSleepRadio = new RadioButton
			{
				Content = Ui.NoSleep,
				GroupName = "ConfigurationTransportModeDialog",
				IsChecked = string.Equals(ViewModel.SelectedUdpMode, "NoSleep", StringComparison.Ordinal),
			};

			// When SelectedUdpMode matches none of the three strings exactly (for example null or
			// different casing), TCP is preselected so the dialog always opens with a choice.
			if (tcpRadio.IsChecked != true && udpRadio.IsChecked != true && noSleepRadio.IsChecked != true)
			{
				tcpRadio.IsChecked = true;
			}

			var validationBlock = new TextBlock
			{
				Foreground = new SolidColorBrush(WinUIColors.OrangeRed),
				TextWrapping = TextWrapping.Wrap,
				Visibility = Visibility.Collapsed,
			};

			var dialog = new ContentDialog
			{
				XamlRoot = XamlRoot,
				Title = Ui.ConfigurationMode,
				PrimaryButtonText = Ui.ConfigurationEditorDialogApply,
				CloseButtonText = Ui.Cancel,
				DefaultButton = ContentDialogButton.Primary,
				Content = new StackPanel
				{
					Spacing = 12,
					MinWidth = 320,
					Children =
					{
						new StackPanel
						{
							Spacing = 6,
							Children =
							{
								new TextBlock { Text = Ui.FlyoutImei },
								imeiBox,
							},
						},
						new StackPanel
						{
							Spacing = 8,
							Children =
							{
								tcpRadio,
								udpRadio,
								noSleepRadio,
								validationBlock,
							},
						},
					},
				},
			};

			// In single-device mode a blank IMEI sets args.Cancel, which keeps the dialog open and
			// shows the validation text. A later valid click clears that text. Batch mode skips
			// the check.
			dialog.PrimaryButtonClick += (d, args) =>
			{
				if (isBatchMode)
				{
					validationBlock.Text = string.Empty;
					validationBlock.Visibility = Visibility.Collapsed;
					return;
				}

				if (string.IsNullOrWhiteSpace(imeiBox.Text))
				{
					args.Cancel = true;
					validationBlock.Text = Ui.ImeiRequired;
					validationBlock.Visibility = Visibility.Visible;
				}
				else
				{
					validationBlock.Text = string.Empty;
					validationBlock.Visibility = Visibility.Collapsed;
				}
			};
			App.ApplyCurrentTheme(dialog);
			var result = await dialog.ShowAsync();

			if (result != ContentDialogResult.Primary)
			{
				return;
			}

			// Reads the radio buttons in order: TCP if checked, else UDP if checked, else NoSleep.
			var mode = tcpRadio.IsChecked == true ? "TCP" : udpRadio.IsChecked == true ? "UDP" : "NoSleep";
			if (isBatchMode && mainWindow is not null)
			{
				var batchPanel = new BatchJobPanel(
					mainWindow,
					Ui.ConfigurationMode + " (" + mode + ")",
					batchDevices,
					(device, cancellationToken, progress) => ViewModel.SetConfigurationTransportModeBatchItemAsync(device, mode, cancellationToken, progress),
					[new BatchJobPanel.BatchJobReportLine(Ui.ConfigurationMode, mode)]);
				await mainWindow.ShowBatchJobAsync(batchPanel);
				return;
			}

			// The IMEI is trimmed before use, so " 123 " is sent as "123".
			await ViewModel.SetConfigurationTransportModeAsync(mode, imeiBox.Text.Trim());
		}

			/// <summary>
			/// Looks for the entry in three places in turn: a flyout item's CommandParameter, the
			/// sender's Tag, then its DataContext. The first match is toggled, so a second click
			/// removes the mark again.
			/// </summary>
			private void DeleteMarkButton_Click(object sender, RoutedEventArgs e)
			{
					if (sender is MenuFlyoutItem item
						&& item.CommandParameter is ConfigurationEntryViewModel parameterEntry)
					{
						parameterEntry.ToggleDeletionMark();
						return;
					}

				if (sender is FrameworkElement inlineButton
					&& inlineButton.Tag is ConfigurationEntryViewModel taggedEntry)
				{
					taggedEntry.ToggleDeletionMark();
					return;
				}

				if (sender is FrameworkElement element
					&& element.DataContext is ConfigurationEntryViewModel contextEntry)
				{
					contextEntry.ToggleDeletionMark();
				}
			}

		/// <summary>
		/// Checks the same sources as DeleteMarkButton_Click except DataContext. A sender carrying
		/// the entry only as DataContext does nothing here.
		/// </summary>
		private void ExcludeFromWriteMenuItem_Click(object sender, RoutedEventArgs e)
		{
			if (sender is MenuFlyoutItem item
				&& item.CommandParameter is ConfigurationEntryViewModel parameterEntry)
			{
				ViewModel?.ExcludeConfigurationEntryFromWrite(parameterEntry);
				return;
			}

			if (sender is FrameworkElement element
				&& element.Tag is ConfigurationEntryViewModel taggedEntry)
			{
				ViewModel?.ExcludeConfigurationEntryFromWrite(taggedEntry);
			}
		}

		/// <summary>
		/// A plain click opens the attached flyout. Ctrl+click toggles the deletion mark and
		/// Shift+click excludes the entry, skipping the flyout in both cases. Ctrl is checked
		/// first, so Ctrl+Shift marks for deletion.
		/// </summary>
		private void ConfigurationActionsButton_Click(object sender, RoutedEventArgs e)
		{
			if (sender is not FrameworkElement { DataContext: ConfigurationEntryViewModel entry } anchor)
			{
				// Without an entry DataContext the flyout is still shown, but the modifier
				// shortcuts are unavailable.
				if (sender is FrameworkElement inlineButton)
				{
					FlyoutBase.ShowAttachedFlyout(inlineButton);
				}

				return;
			}

			if (IsModifierKeyDown(VirtualKey.Control))
			{
				entry.ToggleDeletionMark();
				return;
			}

			if (IsModifierKeyDown(VirtualKey.Shift))
			{
				ViewModel?.ExcludeConfigurationEntryFromWrite(entry);
				return;
			}

			FlyoutBase.ShowAttachedFlyout(anchor);
		}

		private static bool IsModifierKeyDown(VirtualKey key)
		{
			// The key state is a flag set. Only the Down flag is tested, so a toggled state such
			// as Caps Lock's Locked flag does not count as pressed.
			return InputKeyboardSource.GetKeyStateForCurrentThread(key).HasFlag(Windows.UI.Core.CoreVirtualKeyStates.Down);
		}

		/// <summary>
		/// The actions button is shown on hover by changing Opacity and IsHitTestVisible instead of
		/// Visibility. While hidden, it keeps its layout space but cannot be clicked. The tooltip
		/// is set on every hover, so it follows the current language.
		/// </summary>
		private void ConfigurationRow_PointerEntered(object sender, PointerRoutedEventArgs e)
		{
			if (sender is FrameworkElement row
				&& row.FindName("ConfigurationActionsButton") is Button inlineButton)
			{
				ToolTipService.SetToolTip(inlineButton, Ui.ConfigurationParameterActionsTooltip);
				inlineButton.Opacity = 1;
				inlineButton.IsHitTestVisible = true;
			}
		}

		private void ConfigurationRow_PointerExited(object sender, PointerRoutedEventArgs e)
		{
			if (sender is FrameworkElement row
				&& row.FindName("ConfigurationActionsButton") is Button inlineButton)
			{
				inlineButton.Opacity = 0;
				inlineButton.IsHitTestVisible = false;
			}
		}

		private void ConfigurationActionsFlyout_Opening(object sender, object e)
		{
			if (sender is not MenuFlyout flyout)
			{
				return;
			}

			// Item texts are set each time the flyout opens, so they follow the current language.
			// Items are told apart by the Tag strings "delete" and "exclude"; items with any other
			// Tag keep their text.
			foreach (var item in flyout.Items.OfType<MenuFlyoutItem>())
			{
				if (string.Equals(item.Tag as string, "delete", StringComparison.Ordinal))
				{
					item.Text = Ui.MarkParameterForDeletionMenuText;
				}
				else if (string.Equals(item.Tag as string, "exclude", StringComparison.Ordinal))
				{
					item.Text = Ui.ExcludeParameterFromWriteMenuText;
				}
			}
		}

		private void ConfigurationWarning_Tapped(object sender, TappedRoutedEventArgs e)
		{
			if (ViewModel is null)
			{
				return;
			}

			// A warning leads somewhere only when it has both a target Pid and a target Length.
			// Warnings without them, or with no matching entry, leave the tap unhandled.
			if (sender is not FrameworkElement element
				|| element.DataContext is not ConfigurationWarningViewModel warning
				|| warning.TargetPid is not ushort targetPid
				|| warning.TargetLength is not ushort targetLength)
			{
				return;
			}

			// Takes the first entry whose Pid and Length both match, so entries sharing a Pid but
			// differing in Length are told apart.
			var targetEntry = ViewModel.ConfigurationEntries.FirstOrDefault(entry =>
				entry.Pid == targetPid
				&& entry.Length == targetLength);
			if (targetEntry is null)
			{
				return;
			}

			ViewModel.SelectedConfiguration = targetEntry;
			ConfigurationEntriesListView.ScrollIntoView(targetEntry, ScrollIntoViewAlignment.Leading);
			// ScrollIntoView alone may not create the row in a virtualized list. UpdateLayout
			// makes the container exist before ContainerFromItem is asked for it, and focus is set
			// only if a container comes back.
			ConfigurationEntriesListView.UpdateLayout();
			if (ConfigurationEntriesListView.ContainerFromItem(targetEntry) is ListViewItem container)
			{
				container.Focus(FocusState.Programmatic);
			}

			// Marked handled only after a successful jump, which stops the tap from reaching
			// parent handlers.
			e.Handled = true;
		}

		private async void OpenEditorButton_Click(object sender, RoutedEventArgs e)
		{
			if (sender is FrameworkElement { DataContext: ConfigurationEntryViewModel entry })
			{
				await OpenEditorAsync(entry);
			}
		}

		private void ValueTextBox_Loaded(object sender, RoutedEventArgs e)
		{
			if (sender is TextBox textBox)
			{
				// The handler removes itself, so the GotFocus and DoubleTapped handlers are
				// attached only once even if the TextBox raises Loaded again.
				textBox.Loaded -= ValueTextBox_Loaded;
				HideInlineDeleteButton(textBox);
				textBox.GotFocus += ValueTextBox_GotFocus;
				// Registered with handledEventsToo set to true, so double taps still reach this
				// handler after the TextBox itself has marked them handled.
				textBox.AddHandler(UIElement.DoubleTappedEvent, new DoubleTappedEventHandler(ValueTextBox_DoubleTapped), true);
			}
		}

		private void ValueTextBox_GotFocus(object sender, RoutedEventArgs e)
		{
			if (sender is TextBox textBox)
			{
				// Hides the delete button again on every focus, because focus changes can re-apply
				// the TextBox template's visual states.
				HideInlineDeleteButton(textBox);
			}
		}

		private async void ValueTextBox_DoubleTapped(object sender, DoubleTappedRoutedEventArgs e)
		{
			if (sender is FrameworkElement { DataContext: ConfigurationEntryViewModel entry })
			{
				// Marked handled before the await, while the event is still being routed.
				e.Handled = true;
				await OpenEditorAsync(entry);
			}
		}

		private async void ImportButton_Click(SplitButton sender, SplitButtonClickEventArgs args)
		{
			if (ViewModel is null || App.CurrentWindow is null)
			{
				return;
			}

			// The repository route needs both the exact "Repository" source mode and a MainWindow
			// host. Otherwise the XML file picker is used.
			if (string.Equals(ViewModel.SelectedSourceMode, "Repository", StringComparison.Ordinal)
				&& App.CurrentWindow is MainWindow mainWindow)
			{
				try
				{
					var repositoryEntries = await ViewModel.GetRepositoryConfigurationEntriesAsync();
					var dialogPanel = new RepositoryConfigurationPanel(
						Ui.ConfigurationImport,
						Ui.ConfigurationImport,
						repositoryEntries,
						false,
						string.Empty,
						_lastRepositoryImportFilter,
						ViewModel.SelectedDeviceFamily,
						ViewModel.DeviceFamilies.ToList(),
						true,
						false,
						true,
						null,
						true,
						filter => _lastRepositoryImportFilter = filter);
					// Reloads the entries whenever the family is switched. A failure goes to the
					// status text and leaves the panel open with its old entries.
					dialogPanel.FamilyChanged += async (_, _) =>
					{
						try
						{
							var familyEntries = await ViewModel.GetRepositoryConfigurationEntriesAsync(dialogPanel.SelectedFamily);
							dialogPanel.UpdateEntries(familyEntries);
						}
						catch (Exception ex)
						{
							ViewModel.StatusText = ex.Message;
						}
					};
					// Deletes the selected entry in the panel's current family, then reloads that
					// family so the list shows the deletion. Does nothing when no entry is
					// selected.
					dialogPanel.DeleteRequested += async (_, _) =>
					{
						var selectedName = dialogPanel.SelectedEntryName;
						if (string.IsNullOrWhiteSpace(selectedName))
						{
							return;
						}

						try
						{
							await ViewModel.DeleteRepositoryConfigurationAsync(selectedName, dialogPanel.SelectedFamily);
							var familyEntries = await ViewModel.GetRepositoryConfigurationEntriesAsync(dialogPanel.SelectedFamily);
							dialogPanel.UpdateEntries(familyEntries);
						}
						catch (Exception ex)
						{
							ViewModel.StatusText = ex.Message;
						}
					};
					var selectedPath = await mainWindow.ShowRepositoryConfigurationAsync(dialogPanel);

					// A null, empty or whitespace path means the panel was dismissed without a
					// choice.
					if (!string.IsNullOrWhiteSpace(selectedPath))
					{
						// The import returns the names of the parameters it overwrote, and these
						// feed the merge summary.
						var importedOverwrittenParameters = await ViewModel.ImportConfigurationFromRepositoryAsync(selectedPath, dialogPanel.SelectedFamily);
						await ShowMergeImportSummaryAsync(importedOverwrittenParameters);
					}
				}
				catch (Exception ex)
				{
					ViewModel.StatusText = ex.Message;
				}
				return;
			}

			var openPicker = new FileOpenPicker
			{
				SettingsIdentifier = ConfigurationFilePickerSettingsId,
				FileTypeFilter = { ".xml" },
			};
			// In a desktop WinUI app a picker must be tied to an owner window handle before it is
			// shown.
			InitializeWithWindow.Initialize(openPicker, WindowNative.GetWindowHandle(App.CurrentWindow!));

			var file = await openPicker.PickSingleFileAsync();
			if (file is not null)
			{
				// The path is remembered before the import runs, so it is kept even when the
				// import throws.
				ViewModel?.RememberConfigurationFilePath(file.Path);
				try
				{
					var overwrittenParameters = await ViewModel!.ImportConfigurationAsync(file.Path);
					await ShowMergeImportSummaryAsync(overwrittenParameters);
				}
				catch (Exception ex)
				{
					ViewModel!.StatusText = ex.Message;
				}
			}
		}

		private async void ExportButton_Click(object sender, RoutedEventArgs e)
		{
			if (ViewModel is null || App.CurrentWindow is null)
			{
				return;
			}

			if (string.Equals(ViewModel.SelectedSourceMode, "Repository", StringComparison.Ordinal)
				&& App.CurrentWindow is MainWindow mainWindow)
			{
				try
				{
					var repositoryEntries = await ViewModel.GetRepositoryConfigurationEntriesAsync();
					var familyNames = ViewModel.DeviceFamilies.ToList();
					// Export starts with the suggested file name and an empty filter, and passes
					// no filter callback, so no export filter is kept between openings.
					var dialogPanel = new RepositoryConfigurationPanel(
						Ui.ConfigurationExport,
						Ui.ConfigurationExport,
						repositoryEntries,
						true,
						ViewModel.GetSuggestedConfigurationExportFileName(),
						string.Empty,
						ViewModel.SelectedDeviceFamily,
						familyNames,
						true,
						false,
						true,
						null,
						true,
						null);
					dialogPanel.FamilyChanged += async (_, _) =>
					{
						try
						{
							var familyEntries = await ViewModel.GetRepositoryConfigurationEntriesAsync(dialogPanel.SelectedFamily);
							dialogPanel.UpdateEntries(familyEntries);
						}
						catch (Exception ex)
						{
							ViewModel.StatusText = ex.Message;
						}
					};
					dialogPanel.DeleteRequested += async (_, _) =>
					{
						var selectedName = dialogPanel.SelectedEntryName;
						if (string.IsNullOrWhiteSpace(selectedName))
						{
							return;
						}

						try
						{
							await ViewModel.DeleteRepositoryConfigurationAsync(selectedName, dialogPanel.SelectedFamily);
							var familyEntries = await ViewModel.GetRepositoryConfigurationEntriesAsync(dialogPanel.SelectedFamily);
							dialogPanel.UpdateEntries(familyEntries);
						}
						catch (Exception ex)
						{
							ViewModel.StatusText = ex.Message;
						}
					};
					var selectedPath = await mainWindow.ShowRepositoryConfigurationAsync(dialogPanel);

					if (!string.IsNullOrWhiteSpace(selectedPath))
					{
						// The path chosen in the panel and the panel's current family decide where
						// the repository export goes.
						await ViewModel.ExportConfigurationToRepositoryAsync(selectedPath, dialogPanel.SelectedFamily);
					}
				}
				catch (Exception ex)
				{
					ViewModel.StatusText = ex.Message;
				}
				return;
			}

			var savePicker = new FileSavePicker
			{
				SettingsIdentifier = ConfigurationFilePickerSettingsId,
				SuggestedFileName = ViewModel.GetSuggestedConfigurationExportFileName(),
				DefaultFileExtension = ".xml",
			};
			// Offers a single .xml choice, which matches the open picker's filter.
			savePicker.FileTypeChoices.Add("Melmetra configuration", [".xml"]);
			InitializeWithWindow.Initialize(savePicker, WindowNative.GetWindowHandle(App.CurrentWindow!));

			var file = await savePicker.PickSaveFileAsync();
			if (file is not null)
			{
				ViewModel.RememberConfigurationFilePath(file.Path);
				await ViewModel.ExportConfigurationAsync(file.Path);
			}
		}

		private async void HistoryButton_Click(object sender, RoutedEventArgs e)
		{
			if (ViewModel is null || App.CurrentWindow is not MainWindow mainWindow)
			{
				return;
			}

			// Each search kind starts with an identifier suggested by the view model, and IMEI is
			// selected first.
			var historyPanel = new ConfigurationHistoryPanel(new Dictionary<ConfigurationHistorySearchKind, string>
			{
				[ConfigurationHistorySearchKind.Imei] = ViewModel.GetSuggestedConfigurationHistoryIdentifier(ConfigurationHistorySearchKind.Imei),
				[ConfigurationHistorySearchKind.Id] = ViewModel.GetSuggestedConfigurationHistoryIdentifier(ConfigurationHistorySearchKind.Id),
				[ConfigurationHistorySearchKind.SerialNumber] = ViewModel.GetSuggestedConfigurationHistoryIdentifier(ConfigurationHistorySearchKind.SerialNumber),
			}, ConfigurationHistorySearchKind.Imei);

			// Used both for the first load and for every search request. A blank identifier only
			// sets a status message. The busy flag is cleared in finally, so it resets after
			// failures too.
			async Task RefreshHistoryEntriesAsync()
			{
				if (string.IsNullOrWhiteSpace(historyPanel.Identifier))
				{
					historyPanel.SetStatus(Ui.ConfigurationHistoryIdentifierRequired);
					return;
				}

				try
				{
					historyPanel.SetBusy(true);
					historyPanel.SetStatus(Ui.LoadingConfiguration());
					var historyEntries = await ViewModel.GetConfigurationHistoryAsync(historyPanel.SearchKind, historyPanel.Identifier);
					historyPanel.UpdateEntries(historyEntries);
				}
				catch (Exception ex)
				{
					historyPanel.SetStatus(ex.Message);
					ViewModel.StatusText = ex.Message;
				}
				finally
				{
					historyPanel.SetBusy(false);
				}
			}

			historyPanel.SearchRequested += async (_, _) => await RefreshHistoryEntriesAsync();
			// The first load starts without being awaited, so the panel opens right away and fills
			// in when the load finishes.
			_ = RefreshHistoryEntriesAsync();

			// A null result means no history entry was chosen, and nothing is imported.
			var selectedHistoryEntry = await mainWindow.ShowConfigurationHistoryAsync(historyPanel);
			if (selectedHistoryEntry is not null)
			{
				await ViewModel.ImportConfigurationHistoryEntryAsync(selectedHistoryEntry);
			}
		}

			private void WriteModeMergeMenuItem_Click(object sender, RoutedEventArgs e)
			{
				ViewModel?.SetConfigurationWriteMode("Merge");
			}

			private void WriteModeReplaceMenuItem_Click(object sender, RoutedEventArgs e)
			{
				ViewModel?.SetConfigurationWriteMode("Replace");
			}

			/// <summary>
			/// Shown only when the import mode is exactly "Merge" and at least one parameter was
			/// overwritten. A replace import or a merge with no overwrites shows nothing.
			/// </summary>
			private async Task ShowMergeImportSummaryAsync(IReadOnlyList<string> overwrittenParameters)
			{
				if (ViewModel is null || XamlRoot is null || !string.Equals(ViewModel.SelectedConfigurationImportMode, "Merge", StringComparison.Ordinal) || overwrittenParameters.Count == 0)
				{
					return;
				}

				var dialog = new ContentDialog
				{
					XamlRoot = XamlRoot,
					Title = "Merge Import Summary",
					CloseButtonText = "OK",
					DefaultButton = ContentDialogButton.Close,
					Content = new StackPanel
					{
						Spacing = 10,
						MaxWidth = 460,
						Children =
						{
							new TextBlock
							{
								Text = "The following parameters were overwritten:",
								TextWrapping = TextWrapping.Wrap,
							},
							new ListView
							{
								SelectionMode = ListViewSelectionMode.None,
								IsItemClickEnabled = false,
								MaxHeight = 320,
								ItemsSource = overwrittenParameters,
							},
						},
					},
				};

				App.ApplyCurrentTheme(dialog);
				_ = await dialog.ShowAsync();
			}

			private void ImportModeReplaceMenuItem_Click(object sender, RoutedEventArgs e)
			{
				ViewModel?.SetConfigurationImportMode("Replace");
			}

			private void ImportModeMergeMenuItem_Click(object sender, RoutedEventArgs e)
			{
				ViewModel?.SetConfigurationImportMode("Merge");
			}

			private void WriteMenuFlyout_Opening(object sender, object e)
			{
				// Refreshes the check marks on every opening, so they match the write mode even if
				// it changed while the menu was closed.
				SyncWriteMenuItems();
			}

			private void ImportMenuFlyout_Opening(object sender, object e)
			{
				SyncImportMenuItems();
			}

			/// <summary>
			/// Each named element is null-checked because this can run from OnViewModelChanged
			/// before the XAML elements are connected.
			/// </summary>
			private void SyncConfigurationToolbar()
			{
				if (ViewModel is null)
				{
					return;
				}

				if (WriteButtonLabel is not null)
				{
					WriteButtonLabel.Text = ViewModel.ConfigurationWriteButtonText;
				}

				if (ImportButtonLabel is not null)
				{
					ImportButtonLabel.Text = ViewModel.ConfigurationImportButtonText;
				}

				if (DetailsPanelToggleButton is not null)
				{
					ToolTipService.SetToolTip(DetailsPanelToggleButton, Ui.ConfigurationDetailsPanelTooltip);
				}

				if (DetailsPanelTitleTextBlock is not null)
				{
					DetailsPanelTitleTextBlock.Text = Ui.ConfigurationDetailsPanelTitle;
				}

				if (DetailsPanelSourceLabelTextBlock is not null)
				{
					DetailsPanelSourceLabelTextBlock.Text = Ui.ConfigurationDetailsSourceLabel;
				}

				if (DetailsPanelDescriptionLabelTextBlock is not null)
				{
					DetailsPanelDescriptionLabelTextBlock.Text = Ui.RepositoryPanelDescription;
				}

				SyncWriteMenuItems();
				SyncImportMenuItems();
			}

			private void SyncWriteMenuItems()
			{
				if (ViewModel is null)
				{
					return;
				}

				if (WriteModeMergeMenuItem is not null)
				{
					WriteModeMergeMenuItem.Text = Ui.Merge;
					// Check states come from exact string comparison. A mode matching neither
					// "Merge" nor "Replace" leaves both items unchecked.
					WriteModeMergeMenuItem.IsChecked = ViewModel.SelectedConfigurationWriteMode == "Merge";
				}

				if (WriteModeReplaceMenuItem is not null)
				{
					WriteModeReplaceMenuItem.Text = Ui.Replace;
					WriteModeReplaceMenuItem.IsChecked = ViewModel.SelectedConfigurationWriteMode == "Replace";
				}
			}

			private void SyncImportMenuItems()
			{
				if (ViewModel is null)
				{
					return;
				}

				if (ImportModeReplaceMenuItem is not null)
				{
					ImportModeReplaceMenuItem.Text = Ui.Replace;
					// Uses the same rule as the write menu: only an exact "Replace" or "Merge"
					// value checks an item.
					ImportModeReplaceMenuItem.IsChecked = ViewModel.SelectedConfigurationImportMode == "Replace";
				}

				if (ImportModeMergeMenuItem is not null)
				{
					ImportModeMergeMenuItem.Text = Ui.Merge;
					ImportModeMergeMenuItem.IsChecked = ViewModel.SelectedConfigurationImportMode == "Merge";
				}
			}

			private void SetDetailsPanelVisible(bool isVisible)
			{
				if (DetailsPanelBorder is null)
				{
					return;
				}

				DetailsPanelBorder.Visibility = isVisible ? Visibility.Visible : Visibility.Collapsed;
			}

		private async Task OpenEditorAsync(ConfigurationEntryViewModel entry)
		{
			// The entry with Pid 185 always goes to the access key editor, before the dialog
			// service's CanEdit check is made.
			if (entry.Pid == 185)
			{
				await OpenAccessKeyEditorAsync(entry);
				return;
			}

			if (!_configurationDialogService.CanEdit(entry))
			{
				return;
			}

			// A null result means the dialog was cancelled, and the entry keeps its value.
			var result = await _configurationDialogService.EditAsync(XamlRoot, entry);
			if (result is not null)
			{
				entry.Value = result;
			}
		}

		private async Task OpenAccessKeyEditorAsync(ConfigurationEntryViewModel entry)
		{
			if (ViewModel is null || XamlRoot is null)
			{
				return;
			}

			var mainWindow = App.CurrentWindow as MainWindow;
			if (mainWindow is null)
			{
				return;
			}

			// The panel gets the entry's current value, the suggested IMEI and a generator
			// delegate. The delegate runs only when the panel asks for a key, so it reads
			// credentials and device data at that moment.
			var accessKeyPanel = new AccessKeyGenerationPanel(
				entry.Value,
				ViewModel.GetSuggestedConfigurationTransportModeImei(),
				async (imei, cancellationToken) =>
				{
					var userName = ViewModel.ServerUser.Trim();
					var password = ViewModel.ServerPassword.Trim();
					// Both server credentials are trimmed and must be non-blank. Otherwise the
					// delegate throws an InvalidOperationException with a localized message to the
					// panel that called it.
					if (string.IsNullOrWhiteSpace(userName) || string.IsNullOrWhiteSpace(password))
					{
						throw new InvalidOperationException(Ui.AccessKeyGeneratorMissingCredentials);
					}

					var normalizedImei = imei.Trim();
					var serialNumber = ViewModel.SelectedDevice?.SerialNumber?.Trim() ?? string.Empty;
					// At least one identifier is needed. A blank IMEI is accepted if the selected
					// device has a serial number, and the reverse also works.
					if (string.IsNullOrWhiteSpace(normalizedImei) && string.IsNullOrWhiteSpace(serialNumber))
					{
						throw new InvalidOperationException(Ui.AccessKeyGeneratorMissingIdentifiers);
					}

					try
					{
						// The company name and serial number come from the selected device and
						// become empty strings when there is no device. Generator log lines go to
						// the view model's debug log.
						var result = await AccessKeyGenerationService.GenerateAsync(
							userName,
							password,
							ViewModel.SelectedDevice?.CompanyName?.Trim() ?? string.Empty,
							normalizedImei,
							serialNumber,
							verbosity: 1,
							log: line => ViewModel.LogDebugLine(line));
						ViewModel.StatusText = Ui.AccessKeyGeneratorSuccess;
						return result;
					}
					catch (Exception exception)
					{
						ViewModel.LogDebugLine($"AccessKey generate UI exception: {exception}");
						// The full exception is logged for debugging, then rethrown unchanged so
						// the panel still sees the failure.
						throw;
					}
				});

			// A null result leaves the entry's value unchanged.
			var result = await mainWindow.ShowAccessKeyGenerationAsync(accessKeyPanel);
			if (result is not null)
			{
				entry.Value = result;
			}
		}

		private static void HideInlineDeleteButton(TextBox textBox)
		{
			// ApplyTemplate makes the template's parts exist before the search. Without it, a
			// TextBox that has not been templated yet has no DeleteButton to find.
			textBox.ApplyTemplate();
			if (FindDescendantByName(textBox, "DeleteButton") is Button deleteButton)
			{
				deleteButton.Visibility = Visibility.Collapsed;
				deleteButton.IsHitTestVisible = false;
				deleteButton.Opacity = 0;
			}
		}

		/// <summary>
		/// A depth-first, pre-order search that returns the first FrameworkElement with the exact
		/// name. Each child is checked before its own descendants. Returns null when no element in
		/// the subtree matches.
		/// </summary>
		private static FrameworkElement? FindDescendantByName(DependencyObject root, string name)
		{
			var childCount = VisualTreeHelper.GetChildrenCount(root);
			for (var i = 0; i < childCount; i++)
			{
				var child = VisualTreeHelper.GetChild(root, i);
				if (child is FrameworkElement element && string.Equals(element.Name, name, StringComparison.Ordinal))
				{
					return element;
				}

				var match = FindDescendantByName(child, name);
				if (match is not null)
				{
					return match;
				}
			}

			return null;
		}

		/// <summary>
		/// Removes duplicates by the pair of DeviceId and ConnectionKind, keeping the first
		/// occurrence in selection order. For example, a device listed under two tree nodes appears
		/// once, while the same DeviceId reached by two connection kinds appears twice.
		/// </summary>
		private static List<DeviceSummary> GetDistinctSelectedDevices(MainWindow mainWindow)
		{
			return mainWindow.GetSelectedDevices()
				.GroupBy(device => (device.DeviceId, device.ConnectionKind))
				.Select(group => group.First())
				.ToList();
		}
	}
