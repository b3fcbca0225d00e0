#nullable enable

using System;
using System.Linq;

namespace TorveNia.Views
{
    public sealed partial class ParametersTab : global::Microsoft.UI.Xaml.Controls.UserControl
    {
        /// <summary>
        /// The backing store for the ViewModel dependency property.
        /// </summary>
        public static readonly global::Microsoft.UI.Xaml.DependencyProperty ViewModelProperty = global::Microsoft.UI.Xaml.DependencyProperty.Register(
            "ViewModel",
            typeof(global::TorveNia.ViewModels.MainViewModel),
            typeof(global::TorveNia.Views.ParametersTab),
            new global::Microsoft.UI.Xaml.PropertyMetadata(default(global::TorveNia.ViewModels.MainViewModel), new global::Microsoft.UI.Xaml.PropertyChangedCallback(OnViewModelChanged)));

        private global::TorveNia.ViewModels.MainViewModel? _subscribedViewModel;

        public global::TorveNia.ViewModels.MainViewModel ViewModel
        {
            get
            {
                return (global::TorveNia.ViewModels.MainViewModel)this.GetValue(ViewModelProperty);
            }
            set
            {
                this.SetValue(ViewModelProperty, value);
            }
        }

        public global::TorveNia.Services.UiTextCatalog Ui
        {
            get
            {
                return global::TorveNia.Services.UiLanguageService.Instance.Texts;
            }
        }

        public ParametersTab()
        {
            this.InitializeComponent();
            this.Loaded += ParametersTab_Loaded;
            global::TorveNia.Services.UiLanguageService.Instance.LanguageChanged += UiLanguageService_LanguageChanged;
        }

        private void ParametersTab_Loaded(object sender, global::Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            Bindings.Update();
        }

        private void UiLanguageService_LanguageChanged(object? sender, EventArgs e)
        {
            DispatcherQueue.TryEnqueue(() => Bindings.Update());
        }

        private async void RefreshButton_Click(object sender, global::Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            if (ViewModel is null)
            {
                return;
            }

            var scrollViewer = FindDescendant<global::Microsoft.UI.Xaml.Controls.ScrollViewer>(ParametersListView);
            double? verticalOffset = scrollViewer?.VerticalOffset;
            if (App.CurrentWindow is MainWindow window && ViewModel.SelectedDevice is not null)
            {
                await window.ShowCancelableOperationAsync(
                    Ui.ParametersRead,
                    Ui.LoadingParameters(),
                    ViewModel.RefreshParametersAsync,
                    TimeSpan.FromSeconds(36));
            }
            else
            {
                await ViewModel.RefreshParametersAsync();
            }

            ApplyParametersFilter();
            if (verticalOffset is not null && scrollViewer is not null)
            {
                ParametersListView.UpdateLayout();
                scrollViewer.ChangeView(null, verticalOffset.Value, null, true);
            }
        }

        private void ParametersFilterTextBox_TextChanged(object sender, global::Microsoft.UI.Xaml.Controls.TextChangedEventArgs e)
        {
            ApplyParametersFilter();
        }

        private static T? FindDescendant<T>(global::Microsoft.UI.Xaml.DependencyObject? root)
            where T : global::Microsoft.UI.Xaml.DependencyObject
        {
            if (root is null)
            {
                return null;
            }

            if (root is T typed)
            {
                return typed;
            }

            int childCount = global::Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChildrenCount(root);
            for (int i = 0; i < childCount; i++)
            {
                T? found = FindDescendant<T>(global::Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChild(root, i));
                if (found is not null)
                {
                    return found;
                }
            }

            return null;
        }

        private void ApplyParametersFilter()
        {
            if (ViewModel is null)
            {
                return;
            }

            string? filter = ParametersFilterTextBox?.Text?.Trim();
            var filtered = string.IsNullOrWhiteSpace(filter)
                ? ViewModel.ParameterEntries.ToList()
                : ViewModel.ParameterEntries
                    .Where(item => item.Name.Contains(filter, StringComparison.OrdinalIgnoreCase))
                    .ToList();

            ParametersListView.ItemsSource = filtered;
            if (ViewModel.SelectedParameter is not null && filtered.Contains(ViewModel.SelectedParameter))
            {
                ParametersListView.SelectedItem = ViewModel.SelectedParameter;
            }
            else
            {
                ParametersListView.SelectedItem = null;
            }
        }

        private static void OnViewModelChanged(global::Microsoft.UI.Xaml.DependencyObject d, global::Microsoft.UI.Xaml.DependencyPropertyChangedEventArgs e)
        {
            if (d is ParametersTab view)
            {
                view.AttachViewModel(e.NewValue as global::TorveNia.ViewModels.MainViewModel);
            }
        }

        private void AttachViewModel(global::TorveNia.ViewModels.MainViewModel? viewModel)
        {
            if (_subscribedViewModel is not null)
            {
                _subscribedViewModel.PropertyChanged -= ViewModel_PropertyChanged;
            }

            _subscribedViewModel = viewModel;
            if (_subscribedViewModel is not null)
            {
                _subscribedViewModel.PropertyChanged += ViewModel_PropertyChanged;
                ApplyParametersFilter();
            }
        }

        private void ViewModel_PropertyChanged(object? sender, global::System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(global::TorveNia.ViewModels.MainViewModel.ParameterEntriesRevision))
            {
                ApplyParametersFilter();
            }
        }
    }
}
