/*
 * Shows a filterable list of options and adds the selected one, with a value, through a callback
 * supplied by the caller. Typing in the filter box rebuilds FilteredOptions and reselects an
 * available match. Arrow keys move between options and skip unavailable ones, while Enter,
 * double-tap or the add button submit. A successful add marks the option unavailable and selects
 * the next available option that comes later in catalog order. SelectOption keeps SelectedOption,
 * the list view, _lastValidSelection and ValueText in step, and Bindings.Update refreshes the
 * compiled bindings after each change.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using TorveNia.Services;
using TorveNia.ViewModels;
using System.Collections.ObjectModel;
using Windows.System;

namespace TorveNia.Views;

public sealed partial class ConfigurationAddDialog : UserControl
{
    /// <summary>
    /// Returns true only when the add succeeded. On false, the option stays selected and available.
    /// </summary>
    private readonly Func<ConfigurationAddOptionViewModel, string, bool> _addConfiguration;
    /// <summary>
    /// Fallback for when the list view lands on an unavailable item or the filter drops the
    /// preferred option. SelectOption never resets it to null.
    /// </summary>
    private ConfigurationAddOptionViewModel? _lastValidSelection;

    public event EventHandler? CloseRequested;

    public IReadOnlyList<ConfigurationAddOptionViewModel> Options { get; }

    public UiTextCatalog Ui => UiLanguageService.Instance.Texts;

    public ConfigurationAddOptionViewModel? SelectedOption { get; private set; }

    public ObservableCollection<ConfigurationAddOptionViewModel> FilteredOptions { get; } = [];

    public string ValueText { get; set; } = string.Empty;

    public ConfigurationAddDialog(
        IReadOnlyList<ConfigurationAddOptionViewModel> options,
        ConfigurationAddOptionViewModel? suggestedOption,
        Func<ConfigurationAddOptionViewModel, string, bool> addConfiguration)
    {
        _addConfiguration = addConfiguration;
        Options = options;

        InitializeComponent();
        // The static language service holds the handler delegate, so both subscriptions are
        // removed when the control unloads.
        Unloaded += ConfigurationAddDialog_Unloaded;
        UiLanguageService.Instance.LanguageChanged += UiLanguageService_LanguageChanged;

        // An empty filter shows every option. The suggestion wins only if it is available;
        // otherwise the first available option is chosen.
        ApplyFilter(string.Empty, suggestedOption);
        Bindings.Update();
        // Selects the suggestion even when it is unavailable, in which case UpdateAddButtonState
        // leaves the add button disabled.
        if (suggestedOption is not null)
        {
            SelectOption(suggestedOption, scrollIntoView: false);
        }
        UpdateAddButtonState();
    }

    private void ConfigurationAddDialog_Unloaded(object sender, RoutedEventArgs e)
    {
        UiLanguageService.Instance.LanguageChanged -= UiLanguageService_LanguageChanged;
        Unloaded -= ConfigurationAddDialog_Unloaded;
    }

    private void UiLanguageService_LanguageChanged(object? sender, EventArgs e)
        => _ = DispatcherQueue.TryEnqueue(Bindings.Update);

    private void ContentDialog_Loaded(object sender, RoutedEventArgs e)
        => _ = DispatcherQueue.TryEnqueue(() =>
        {
            _ = FilterTextBox.Focus(FocusState.Programmatic);
            if (SelectedOption is not null && FilteredOptions.Contains(SelectedOption))
            {
                OptionsListView.ScrollIntoView(SelectedOption);
            }
        });

    private void FilterTextBox_TextChanged(object sender, TextChangedEventArgs e)
        => ApplyFilter(FilterTextBox.Text, SelectedOption);

    private void FilterTextBox_KeyDown(object sender, KeyRoutedEventArgs e)
    {
        switch (e.Key)
        {
            case VirtualKey.Up:
                e.Handled = true;
                MoveSelection(-1);
                break;
            case VirtualKey.Down:
                e.Handled = true;
                MoveSelection(1);
                break;
            case VirtualKey.Enter:
                e.Handled = true;
                AddSelectedOption();
                break;
        }
    }

    private void Root_KeyDown(object sender, KeyRoutedEventArgs e)
    {
        if (e.Key != VirtualKey.Escape)
        {
            return;
        }

        e.Handled = true;
        CloseRequested?.Invoke(this, EventArgs.Empty);
    }

    private void OptionsListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Unavailable rows can still be clicked. Restoring _lastValidSelection raises
        // SelectionChanged again, and that pass takes the valid branch below.
        if (OptionsListView.SelectedItem is ConfigurationAddOptionViewModel option && !option.IsAvailable)
        {
            OptionsListView.SelectedItem = _lastValidSelection;
            return;
        }

        // A cleared selection nulls SelectedOption but keeps ValueText and _lastValidSelection.
        SelectedOption = OptionsListView.SelectedItem as ConfigurationAddOptionViewModel;
        if (SelectedOption is not null)
        {
            _lastValidSelection = SelectedOption;
            ValueText = SelectedOption.DefaultValue;
            Bindings.Update();
        }

        UpdateAddButtonState();
    }

    private void OptionsListView_DoubleTapped(object sender, DoubleTappedRoutedEventArgs e)
        => AddSelectedOption();

    private void UpdateAddButtonState()
    {
        if (AddButton is not null)
        {
            AddButton.IsEnabled = SelectedOption?.IsAvailable == true;
        }
    }

    private void AddButton_Click(object sender, RoutedEventArgs e)
        => AddSelectedOption();

    private void CloseButton_Click(object sender, RoutedEventArgs e)
        => CloseRequested?.Invoke(this, EventArgs.Empty);

    private void ApplyFilter(string filterText, ConfigurationAddOptionViewModel? preferredSelection)
    {
        IReadOnlyList<ConfigurationAddOptionViewModel> matches = Options
            .Where(option => string.IsNullOrWhiteSpace(filterText)
                || option.SearchText.Contains(filterText, StringComparison.OrdinalIgnoreCase))
            .ToList();

        FilteredOptions.Clear();
        foreach (ConfigurationAddOptionViewModel option in matches)
        {
            FilteredOptions.Add(option);
        }

        // The target is the preferred option if it still matches, then the last valid selection,
        // then the first match, each only while still available. No available match clears the
        // selection and the value.
        IReadOnlyList<ConfigurationAddOptionViewModel> availableMatches = matches.Where(option => option.IsAvailable).ToList();
        ConfigurationAddOptionViewModel? selectionTarget = preferredSelection is not null && availableMatches.Contains(preferredSelection)
            ? preferredSelection
            : _lastValidSelection is not null && availableMatches.Contains(_lastValidSelection)
                ? _lastValidSelection
                : availableMatches.FirstOrDefault();

        if (selectionTarget is not null)
        {
            SelectOption(selectionTarget, scrollIntoView: false);
            return;
        }

        SelectedOption = null;
        OptionsListView.SelectedItem = null;
        ValueText = string.Empty;
        Bindings.Update();
        UpdateAddButtonState();
    }

    private void AddSelectedOption()
    {
        // Enter and double-tap reach this method even while the add button is disabled, so
        // availability is checked again here.
        if (SelectedOption?.IsAvailable != true)
        {
            return;
        }

        ConfigurationAddOptionViewModel option = SelectedOption;
        // A blank or whitespace-only value falls back to the option's default.
        string valueText = string.IsNullOrWhiteSpace(ValueText) ? option.DefaultValue : ValueText;
        if (!_addConfiguration(option, valueText))
        {
            return;
        }

        // Marking the option unavailable makes arrow navigation and GetNextSuggestedOption skip
        // it.
        option.IsAvailable = false;
        // For example, after adding an option with CatalogOrder 3, this picks the first option in
        // Options order that matches the current filter, is available and has an order above 3. If
        // there is none, null clears the selection and the value.
        ConfigurationAddOptionViewModel? nextOption = GetNextSuggestedOption(option.CatalogOrder, FilterTextBox.Text);
        SelectOption(nextOption, scrollIntoView: true);
    }

    private ConfigurationAddOptionViewModel? GetNextSuggestedOption(int lastCatalogOrder, string filterText)
        => Options
            .Where(option => string.IsNullOrWhiteSpace(filterText)
                || option.SearchText.Contains(filterText, StringComparison.OrdinalIgnoreCase))
            .Where(option => option.IsAvailable && option.CatalogOrder > lastCatalogOrder)
            .FirstOrDefault();

    private void SelectOption(ConfigurationAddOptionViewModel? option, bool scrollIntoView)
    {
        SelectedOption = option;
        OptionsListView.SelectedItem = option;

        // A null option leaves the earlier fallback in place.
        _lastValidSelection = option ?? _lastValidSelection;
        ValueText = option?.DefaultValue ?? string.Empty;
        Bindings.Update();

        UpdateAddButtonState();

        // Scrolling is queued and only attempted for an option that is in the filtered list.
        if (scrollIntoView && option is not null && FilteredOptions.Contains(option))
        {
            _ = DispatcherQueue.TryEnqueue(() => OptionsListView.ScrollIntoView(option));
        }
    }

    private void MoveSelection(int direction)
    {
        if (FilteredOptions.Count == 0)
        {
            return;
        }

        // An option that is not selected, or not in the filtered list, yields -1. Down then starts
        // at index 0, while Up starts at -2, so the loop does not run.
        int currentIndex = SelectedOption is null ? -1 : FilteredOptions.IndexOf(SelectedOption);
        // Steps one index at a time in the given direction and skips unavailable options. It stops
        // at either end without wrapping, leaving the selection unchanged.
        for (int index = currentIndex + direction; index >= 0 && index < FilteredOptions.Count; index += direction)
        {
            ConfigurationAddOptionViewModel option = FilteredOptions[index];
            if (!option.IsAvailable)
            {
                continue;
            }

            SelectOption(option, scrollIntoView: true);
            return;
        }
    }
}
