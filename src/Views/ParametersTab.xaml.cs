#nullable enable

using System;
using System.ComponentModel;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using TorveNia.Services;
using TorveNia.ViewModels;

namespace TorveNia.Views
{
    public sealed partial class ParametersTab : UserControl
    {
        /// <summary>
        /// The backing store for the ViewModel dependency property.
        /// </summary>
        public static readonly DependencyProperty ViewModelProperty = DependencyProperty.Register(
            "ViewModel",
            typeof(MainViewModel),
            typeof(ParametersTab),
            new PropertyMetadata(default(MainViewModel), new PropertyChangedCallback(OnViewModelChanged)));

        private MainViewModel? _subscribedViewModel;

        public MainViewModel ViewModel
        {
            get
            {
                return (MainViewModel)GetValue(ViewModelProperty);
            }
            set
            {
                SetValue(ViewModelProperty, value);
            }
        }

        public UiTextCatalog Ui
        {
            get
            {
                return UiLanguageService.Instance.Texts;
            }
        }

        public ParametersTab()
        {
            InitializeComponent();
            Loaded += ParametersTab_Loaded;
            UiLanguageService.Instance.LanguageChanged += UiLanguageService_LanguageChanged;
        }

        private void ParametersTab_Loaded(object sender, RoutedEventArgs e)
        {
            Bindings.Update();
        }

        private void UiLanguageService_LanguageChanged(object? sender, EventArgs e)
        {
            DispatcherQueue.TryEnqueue(() => Bindings.Update());
        }

        private async void RefreshButton_Click(object sender, RoutedEventArgs e)
        {
            if (ViewModel is null)
            {
                return;
            }

            var scrollViewer = FindDescendant<ScrollViewer>(ParametersListView);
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

        private void ParametersFilterTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            ApplyParametersFilter();
        }

        private static T? FindDescendant<T>(DependencyObject? root)
            where T : DependencyObject
        {
            if (root is null)
            {
                return null;
            }

            if (root is T typed)
            {
                return typed;
            }

            int childCount = VisualTreeHelper.GetChildrenCount(root);
            for (int i = 0; i < childCount; i++)
            {
                T? found = FindDescendant<T>(VisualTreeHelper.GetChild(root, i));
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

        private static void OnViewModelChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is ParametersTab view)
            {
                view.AttachViewModel(e.NewValue as MainViewModel);
            }
        }

        private void AttachViewModel(MainViewModel? viewModel)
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

        private void ViewModel_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(MainViewModel.ParameterEntriesRevision))
            {
                ApplyParametersFilter();
            }
        }
    }
}
