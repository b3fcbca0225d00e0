#nullable enable

using System.ComponentModel;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using TorveNia.Services;
using TorveNia.ViewModels;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace TorveNia.Views
{
    public sealed partial class SettingsTab : UserControl
    {
        public static readonly DependencyProperty ViewModelProperty =
            DependencyProperty.Register(
                nameof(ViewModel),
                typeof(MainViewModel),
                typeof(SettingsTab),
                new PropertyMetadata(null, OnViewModelChanged));

        private const string SettingsPickerSettingsId = "SettingsFilePicker";

        public MainViewModel? ViewModel
        {
            get => (MainViewModel?)GetValue(ViewModelProperty);
            set => SetValue(ViewModelProperty, value);
        }

        public UiTextCatalog Ui => UiLanguageService.Instance.Texts;

        public SettingsTab()
        {
            InitializeComponent();
            Loaded += SettingsTab_Loaded;
            UiLanguageService.Instance.LanguageChanged += UiLanguageService_LanguageChanged;
        }

        private async void SettingsTab_Loaded(object sender, RoutedEventArgs e)
        {
            Bindings.Update();
            await RefreshApplicationVersionInfoAsync();
            await RefreshCatalogVersionInfoAsync();
        }

        private void UiLanguageService_LanguageChanged(object? sender, EventArgs e)
        {
            DispatcherQueue.TryEnqueue(Bindings.Update);
        }

        private static void OnViewModelChanged(
            DependencyObject d,
            DependencyPropertyChangedEventArgs e)
        {
            var view = (SettingsTab)d;

            if (e.OldValue is INotifyPropertyChanged oldViewModel)
            {
                oldViewModel.PropertyChanged -= view.ViewModel_PropertyChanged;
            }

            if (e.NewValue is INotifyPropertyChanged newViewModel)
            {
                newViewModel.PropertyChanged += view.ViewModel_PropertyChanged;
            }

            view.SyncPasswordBoxes();
        }

        public async Task SaveSettingsAsync()
        {
            if (ViewModel is null || App.CurrentWindow is null)
            {
                return;
            }

            var picker = new FileSavePicker();
            picker.SettingsIdentifier = SettingsPickerSettingsId;
            picker.FileTypeChoices.Add("MelmetraManager settings", new List<string> { ".json" });
            picker.SuggestedFileName = "MelmetraManager4.settings";
            picker.DefaultFileExtension = ".json";
            InitializeWithWindow.Initialize(
                picker,
                WindowNative.GetWindowHandle(App.CurrentWindow));

            var file = await picker.PickSaveFileAsync();
            if (file is null)
            {
                return;
            }

            ViewModel.RememberSettingsDialogPath(file.Path);
            await ViewModel.SaveSettingsAsync(file.Path);
            SyncPasswordBoxes();
        }

        public async Task LoadSettingsAsync()
        {
            if (ViewModel is null || App.CurrentWindow is null)
            {
                return;
            }

            var picker = new FileOpenPicker();
            picker.SettingsIdentifier = SettingsPickerSettingsId;
            picker.FileTypeFilter.Add(".json");
            InitializeWithWindow.Initialize(
                picker,
                WindowNative.GetWindowHandle(App.CurrentWindow));

            var file = await picker.PickSingleFileAsync();
            if (file is null)
            {
                return;
            }

            ViewModel.RememberSettingsDialogPath(file.Path);
            await ViewModel.LoadSettingsAsync(file.Path);
            SyncPasswordBoxes();
        }

        private void ServerPasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            if (ViewModel is not null && ViewModel.ServerPassword != ServerPasswordBox.Password)
            {
                ViewModel.ServerPassword = ServerPasswordBox.Password;
            }
        }

        private void RepositoryPasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            if (ViewModel is not null && ViewModel.RepositoryPassword != RepositoryPasswordBox.Password)
            {
                ViewModel.RepositoryPassword = RepositoryPasswordBox.Password;
            }
        }

        private void ViewModel_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName is nameof(MainViewModel.ServerPassword)
                or nameof(MainViewModel.RepositoryPassword))
            {
                SyncPasswordBoxes();
            }
        }

        private void SyncPasswordBoxes()
        {
            if (ViewModel is null)
            {
                return;
            }

            if (ServerPasswordBox.Password != ViewModel.ServerPassword)
            {
                ServerPasswordBox.Password = ViewModel.ServerPassword;
            }

            if (RepositoryPasswordBox.Password != ViewModel.RepositoryPassword)
            {
                RepositoryPasswordBox.Password = ViewModel.RepositoryPassword;
            }
        }

        private void ConnectionTextBox_GettingFocus(
            UIElement sender,
            GettingFocusEventArgs args)
        {
            if (args.InputDevice != FocusInputDeviceKind.Keyboard ||
                sender is not TextBox textBox)
            {
                return;
            }

            DispatcherQueue.TryEnqueue(() => textBox.SelectAll());
        }

        private void ConnectionPasswordBox_GettingFocus(
            UIElement sender,
            GettingFocusEventArgs args)
        {
            if (args.InputDevice != FocusInputDeviceKind.Keyboard ||
                sender is not PasswordBox passwordBox)
            {
                return;
            }

            DispatcherQueue.TryEnqueue(() => passwordBox.SelectAll());
        }

        public async Task RefreshCatalogVersionInfoAsync()
        {
            if (ViewModel is null)
            {
                return;
            }

            await ViewModel.RefreshCatalogVersionInfoAsync();
        }

        public async Task RefreshApplicationVersionInfoAsync()
        {
            if (ViewModel is null)
            {
                return;
            }

            await ViewModel.RefreshApplicationVersionInfoAsync();
        }

        private async void ApplicationDownloadButton_Click(object sender, RoutedEventArgs e)
        {
            if (ViewModel is null)
            {
                return;
            }

            await ViewModel.OpenApplicationUpdateDownloadAsync();
        }

        private async void CatalogUpdateButton_Click(object sender, RoutedEventArgs e)
        {
            if (ViewModel is null)
            {
                return;
            }

            await ViewModel.InstallCatalogUpdateAsync();
        }

        private async void CatalogClearInstalledButton_Click(object sender, RoutedEventArgs e)
        {
            if (ViewModel is null)
            {
                return;
            }

            await ViewModel.ClearInstalledCatalogAsync();
        }
    }
}
