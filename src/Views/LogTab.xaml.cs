/*
 * A WinUI user control that shows the application's debug log from a bound MainViewModel and lets
 * the user switch logging on or off, set logging options from a flyout, clear the log, save it to
 * a text file and ask to close the tab. The view model lives in a dependency property, and each
 * handler that uses it returns early while it is null. Compiled bindings are refreshed on Loaded
 * and again after each UI language change, so text from the Ui catalog follows the current
 * language. Closing is only raised as CloseRequested; the host decides what to do.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using TorveNia.Services;
using TorveNia.ViewModels;
using System;
using System.Collections.Generic;
using System.IO;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace TorveNia.Views
{
    public sealed partial class LogTab : UserControl
    {
        /// <summary>
        /// Gives this save picker its own persisted picker state, kept apart from other pickers in
        /// the app.
        /// </summary>
        private const string ApplicationLogPickerSettingsId = "ApplicationLogPicker";

        public LogTab()
        {
            InitializeComponent();
            Loaded += LogTab_Loaded;
            UiLanguageService.Instance.LanguageChanged += UiLanguageService_LanguageChanged;
            // Runs after InitializeComponent so CloseButton exists; with the default of false the
            // button starts collapsed until ShowCloseButton changes.
            UpdateCloseButtonVisibility();
        }

        private void LogTab_Loaded(object sender, RoutedEventArgs e)
        {
            Bindings.Update();
        }

        private void UiLanguageService_LanguageChanged(object sender, EventArgs e)
        {
            // The refresh is queued on this control's dispatcher, so it runs on the UI thread
            // whichever thread raised the event.
            DispatcherQueue.TryEnqueue(Bindings.Update);
        }

        public bool ShowCloseButton
        {
            get => (bool)GetValue(ShowCloseButtonProperty);
            set => SetValue(ShowCloseButtonProperty, value);
        }

        public MainViewModel ViewModel
        {
            get => (MainViewModel)GetValue(ViewModelProperty);
            set => SetValue(ViewModelProperty, value);
        }

        /// <summary>
        /// Read from the singleton on every access, so a Bindings.Update after a language change
        /// picks up the new catalog.
        /// </summary>
        public UiTextCatalog Ui => UiLanguageService.Instance.Texts;

        public event RoutedEventHandler CloseRequested;

        /// <summary>
        /// Defaults to false; the change callback keeps CloseButton's visibility in step with the
        /// value.
        /// </summary>
        public static readonly DependencyProperty ShowCloseButtonProperty =
            DependencyProperty.Register(
                nameof(ShowCloseButton),
                typeof(bool),
                typeof(LogTab),
                new PropertyMetadata(false, OnShowCloseButtonChanged));

        public static readonly DependencyProperty ViewModelProperty =
            DependencyProperty.Register(
                nameof(ViewModel),
                typeof(MainViewModel),
                typeof(LogTab),
                new PropertyMetadata(null));

        private static void OnShowCloseButtonChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is LogTab tab)
            {
                tab.UpdateCloseButtonVisibility();
            }
        }

        /// <summary>
        /// Only the main part of the split button flips DebugEnabled; its dropdown part opens the
        /// options flyout instead.
        /// </summary>
        private void ToggleLoggingButton_Click(SplitButton sender, SplitButtonClickEventArgs args)
        {
            if (ViewModel == null)
            {
                return;
            }

            ViewModel.DebugEnabled = !ViewModel.DebugEnabled;
        }

        /// <summary>
        /// Check marks are reloaded from the view model on each opening, so they match values
        /// changed elsewhere since the last time.
        /// </summary>
        private void LoggingMenuFlyout_Opening(object sender, object e)
        {
            if (ViewModel == null || Level2MenuItem == null || StartupLoggingMenuItem == null)
            {
                return;
            }

            Level2MenuItem.IsChecked = ViewModel.LogLevel2Enabled;
            StartupLoggingMenuItem.IsChecked = ViewModel.EnableApplicationLogOnStartup;
        }

        private void Level2MenuItem_Click(object sender, RoutedEventArgs e)
        {
            if (ViewModel == null || sender is not ToggleMenuFlyoutItem item)
            {
                return;
            }

            // The item's IsChecked is read in the Click handler and copied into the view model.
            ViewModel.LogLevel2Enabled = item.IsChecked;
        }

        private void StartupLoggingMenuItem_Click(object sender, RoutedEventArgs e)
        {
            if (ViewModel == null || sender is not ToggleMenuFlyoutItem item)
            {
                return;
            }

            ViewModel.EnableApplicationLogOnStartup = item.IsChecked;
        }

        private void ClearButton_Click(object sender, RoutedEventArgs e)
        {
            ViewModel?.ClearDebug();
        }

        private async void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            if (ViewModel == null)
            {
                return;
            }

            var picker = new FileSavePicker
            {
                SettingsIdentifier = ApplicationLogPickerSettingsId
            };
            picker.FileTypeChoices.Add("Text log", new List<string> { ".txt" });
            picker.SuggestedFileName = "melmetra-application-log";
            picker.DefaultFileExtension = ".txt";
            InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(App.CurrentWindow));

            var file = await picker.PickSaveFileAsync();
            // A null file means the user cancelled the dialog, so nothing is written.
            if (file == null)
            {
                return;
            }

            // The path is recorded before the write, so it is kept even if the write throws; a
            // failed write shows its reason as the status text.
            try
            {
                ViewModel.RememberApplicationLogFilePath(file.Path);
                // A null log is written as an empty file rather than failing.
                await File.WriteAllTextAsync(file.Path, ViewModel.DebugLogText ?? string.Empty);
                ViewModel.StatusText = "Application log saved.";
            }
            catch (Exception ex)
            {
                ViewModel.StatusText = ex.Message;
            }
        }

        private void ApplicationLogTextBlock_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // A ScrollableHeight of 0 means the text fits, so there is nothing to scroll;
            // otherwise the view jumps to the bottom without animation, keeping the newest lines
            // in sight as the text grows.
            if (ApplicationLogScrollViewer.ScrollableHeight > 0)
            {
                ApplicationLogScrollViewer.ChangeView(null, ApplicationLogScrollViewer.ScrollableHeight, null, true);
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            // The click's event args are passed on unchanged to subscribers.
            CloseRequested?.Invoke(this, e);
        }

        private void UpdateCloseButtonVisibility()
        {
            // Guards against a call made before the named button has been set.
            if (CloseButton == null)
            {
                return;
            }

            CloseButton.Visibility = ShowCloseButton ? Visibility.Visible : Visibility.Collapsed;
        }
    }
}
