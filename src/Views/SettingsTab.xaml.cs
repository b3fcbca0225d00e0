#nullable enable

namespace TorveNia.Views
{
    public sealed partial class SettingsTab : global::Microsoft.UI.Xaml.Controls.UserControl
    {
        public static readonly global::Microsoft.UI.Xaml.DependencyProperty ViewModelProperty =
            global::Microsoft.UI.Xaml.DependencyProperty.Register(
                nameof(ViewModel),
                typeof(global::TorveNia.ViewModels.MainViewModel),
                typeof(global::TorveNia.Views.SettingsTab),
                new global::Microsoft.UI.Xaml.PropertyMetadata(null, OnViewModelChanged));

        private const string SettingsPickerSettingsId = "SettingsFilePicker";

        public global::TorveNia.ViewModels.MainViewModel? ViewModel
        {
            get => (global::TorveNia.ViewModels.MainViewModel?)GetValue(ViewModelProperty);
            set => SetValue(ViewModelProperty, value);
        }

        public global::TorveNia.Services.UiTextCatalog Ui => global::TorveNia.Services.UiLanguageService.Instance.Texts;

        public SettingsTab()
        {
            InitializeComponent();
            Loaded += SettingsTab_Loaded;
            global::TorveNia.Services.UiLanguageService.Instance.LanguageChanged += UiLanguageService_LanguageChanged;
        }

        private async void SettingsTab_Loaded(object sender, global::Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            Bindings.Update();
            await RefreshApplicationVersionInfoAsync();
            await RefreshCatalogVersionInfoAsync();
        }

        private void UiLanguageService_LanguageChanged(object? sender, System.EventArgs e)
        {
            DispatcherQueue.TryEnqueue(Bindings.Update);
        }

        private static void OnViewModelChanged(
            global::Microsoft.UI.Xaml.DependencyObject d,
            global::Microsoft.UI.Xaml.DependencyPropertyChangedEventArgs e)
        {
            var view = (global::TorveNia.Views.SettingsTab)d;

            if (e.OldValue is System.ComponentModel.INotifyPropertyChanged oldViewModel)
            {
                oldViewModel.PropertyChanged -= view.ViewModel_PropertyChanged;
            }

            if (e.NewValue is System.ComponentModel.INotifyPropertyChanged newViewModel)
            {
                newViewModel.PropertyChanged += view.ViewModel_PropertyChanged;
            }

            view.SyncPasswordBoxes();
        }

        public async System.Threading.Tasks.Task SaveSettingsAsync()
        {
            if (ViewModel is null || App.CurrentWindow is null)
            {
                return;
            }

            var picker = new global::Windows.Storage.Pickers.FileSavePicker();
            picker.SettingsIdentifier = SettingsPickerSettingsId;
            picker.FileTypeChoices.Add("MelmetraManager settings", new System.Collections.Generic.List<string> { ".json" });
            picker.SuggestedFileName = "MelmetraManager4.settings";
            picker.DefaultFileExtension = ".json";
            WinRT.Interop.InitializeWithWindow.Initialize(
                picker,
                WinRT.Interop.WindowNative.GetWindowHandle(App.CurrentWindow));

            var file = await picker.PickSaveFileAsync();
            if (file is null)
            {
                return;
            }

            ViewModel.RememberSettingsDialogPath(file.Path);
            await ViewModel.SaveSettingsAsync(file.Path);
            SyncPasswordBoxes();
        }

        public async System.Threading.Tasks.Task LoadSettingsAsync()
        {
            if (ViewModel is null || App.CurrentWindow is null)
            {
                return;
            }

            var picker = new global::Windows.Storage.Pickers.FileOpenPicker();
            picker.SettingsIdentifier = SettingsPickerSettingsId;
            picker.FileTypeFilter.Add(".json");
            WinRT.Interop.InitializeWithWindow.Initialize(
                picker,
                WinRT.Interop.WindowNative.GetWindowHandle(App.CurrentWindow));

            var file = await picker.PickSingleFileAsync();
            if (file is null)
            {
                return;
            }

            ViewModel.RememberSettingsDialogPath(file.Path);
            await ViewModel.LoadSettingsAsync(file.Path);
            SyncPasswordBoxes();
        }

        private void ServerPasswordBox_PasswordChanged(object sender, global::Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            if (ViewModel is not null && ViewModel.ServerPassword != ServerPasswordBox.Password)
            {
                ViewModel.ServerPassword = ServerPasswordBox.Password;
            }
        }

        private void RepositoryPasswordBox_PasswordChanged(object sender, global::Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            if (ViewModel is not null && ViewModel.RepositoryPassword != RepositoryPasswordBox.Password)
            {
                ViewModel.RepositoryPassword = RepositoryPasswordBox.Password;
            }
        }

        private void ViewModel_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName is nameof(global::TorveNia.ViewModels.MainViewModel.ServerPassword)
                or nameof(global::TorveNia.ViewModels.MainViewModel.RepositoryPassword))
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
            global::Microsoft.UI.Xaml.UIElement sender,
            global::Microsoft.UI.Xaml.Input.GettingFocusEventArgs args)
        {
            if (args.InputDevice != global::Microsoft.UI.Xaml.Input.FocusInputDeviceKind.Keyboard ||
                sender is not global::Microsoft.UI.Xaml.Controls.TextBox textBox)
            {
                return;
            }

            DispatcherQueue.TryEnqueue(() => textBox.SelectAll());
        }

        private void ConnectionPasswordBox_GettingFocus(
            global::Microsoft.UI.Xaml.UIElement sender,
            global::Microsoft.UI.Xaml.Input.GettingFocusEventArgs args)
        {
            if (args.InputDevice != global::Microsoft.UI.Xaml.Input.FocusInputDeviceKind.Keyboard ||
                sender is not global::Microsoft.UI.Xaml.Controls.PasswordBox passwordBox)
            {
                return;
            }

            DispatcherQueue.TryEnqueue(() => passwordBox.SelectAll());
        }

        public async System.Threading.Tasks.Task RefreshCatalogVersionInfoAsync()
        {
            if (ViewModel is null)
            {
                return;
            }

            await ViewModel.RefreshCatalogVersionInfoAsync();
        }

        public async System.Threading.Tasks.Task RefreshApplicationVersionInfoAsync()
        {
            if (ViewModel is null)
            {
                return;
            }

            await ViewModel.RefreshApplicationVersionInfoAsync();
        }

        private async void ApplicationDownloadButton_Click(object sender, global::Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            if (ViewModel is null)
            {
                return;
            }

            await ViewModel.OpenApplicationUpdateDownloadAsync();
        }

        private async void CatalogUpdateButton_Click(object sender, global::Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            if (ViewModel is null)
            {
                return;
            }

            await ViewModel.InstallCatalogUpdateAsync();
        }

        private async void CatalogClearInstalledButton_Click(object sender, global::Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            if (ViewModel is null)
            {
                return;
            }

            await ViewModel.ClearInstalledCatalogAsync();
        }
    }
}
