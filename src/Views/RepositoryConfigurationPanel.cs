/*
 * Shows repository entries in a filterable list and reports the user's choice through events,
 * working either in pick mode or in export mode with an editable name. _entries holds the full
 * list, and ShowEntries builds the shown subset from the search text, restores the previous
 * selection by name and updates the buttons. Selecting an entry fills the description, fills the
 * name box in export mode and re-enables actions through UpdateButtons. Primary and Secondary
 * record LastAction before raising their events. Family and skip-older changes are only raised,
 * and the host answers with UpdateEntries. The filterChanged callback passes the search text back
 * to the host as it changes.
 */
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Markup;
using TorveNia.Models;
using TorveNia.Services;

namespace TorveNia.Views;

/// <summary>
/// Picks an entry of the repository (a configuration to import, a name to export under, a firmware
/// package to upgrade to): a searchable list with each entry's description, an optional family
/// choice and "skip older versions" switch, and primary, secondary and delete actions. The host
/// reloads the list through <see cref="UpdateEntries"/> when the family or the switch changes.
/// </summary>
public sealed class RepositoryConfigurationPanel : UserControl
{
    /// <summary>
    /// None is the default, so LastAction stays None until Primary or Secondary is chosen.
    /// </summary>
    public enum PanelAction
    {
        None,
        Primary,
        Secondary
    }

    /// <summary>
    /// Decides whether SelectedName, ShowEntries and the selection handler use the typed name or
    /// the selected entry.
    /// </summary>
    private readonly bool _isNameEditable;
    /// <summary>
    /// The fallback for SelectedFamily when the family combo box has nothing selected.
    /// </summary>
    private readonly string _initialFamily;
    private readonly TextBox _nameTextBox;
    private readonly TextBox _searchTextBox;
    private readonly ComboBox _familyComboBox;
    private readonly CheckBox _skipOlderVersionsCheckBox;
    private readonly ListView _listView;
    private readonly TextBlock _descriptionTextBlock;
    private readonly Button _deleteButton;
    private readonly Button _secondaryButton;
    private readonly Button _primaryButton;
    /// <summary>
    /// The full, unfiltered list; ShowEntries derives the shown subset from it each time.
    /// </summary>
    private IReadOnlyList<RepositoryConfigurationInfo> _entries;
    /// <summary>
    /// Starts true, so the secondary action depends only on a selection until the host restricts
    /// it.
    /// </summary>
    private bool _secondaryButtonAvailabilityEnabled = true;

    public event EventHandler? CloseRequested;
    public event EventHandler? ApplyRequested;
    public event EventHandler? SecondaryActionRequested;
    public event EventHandler? DeleteRequested;
    public event EventHandler<string>? FamilyChanged;
    public event EventHandler<bool>? SkipOlderVersionsChanged;

    /// <summary>
    /// The action that closed the panel; read after the host's task completes.
    /// </summary>
    public PanelAction LastAction { get; private set; }

    public RepositoryConfigurationInfo? SelectedEntry => _listView.SelectedItem as RepositoryConfigurationInfo;

    public string SelectedEntryName => SelectedEntry?.Name ?? string.Empty;

    /// <summary>
    /// The result: the typed name when the name is editable (export), else the selected entry's
    /// name; null when blank.
    /// </summary>
    public string? SelectedName
    {
        get
        {
            string name = _isNameEditable ? _nameTextBox.Text.Trim() : SelectedEntryName;
            // A name that is blank or only whitespace counts as no name, which keeps Primary
            // disabled.
            return string.IsNullOrWhiteSpace(name) ? null : name;
        }
    }

    /// <summary>
    /// The family chosen in the panel, or the one it opened with when it shows no family choice.
    /// </summary>
    public string SelectedFamily => _familyComboBox.SelectedItem as string ?? _initialFamily;

    /// <summary>
    /// IsChecked is nullable, and only true counts; an indeterminate state reads as false.
    /// </summary>
    public bool SkipOlderVersions => _skipOlderVersionsCheckBox.IsChecked == true;

    public string SecondaryButtonToolTip
    {
        // A tooltip that is not a string reads back as empty.
        get => ToolTipService.GetToolTip(_secondaryButton) as string ?? string.Empty;
        set => ToolTipService.SetToolTip(_secondaryButton, value);
    }

    /// <summary>
    /// Whether the secondary action is available at all; it also needs a selected entry.
    /// </summary>
    public bool SecondaryButtonAvailabilityEnabled
    {
        get => _secondaryButtonAvailabilityEnabled;
        set
        {
            _secondaryButtonAvailabilityEnabled = value;
            // Takes effect at once instead of waiting for the next selection change.
            UpdateButtons();
        }
    }

    public RepositoryConfigurationPanel(
        string title,
        string primaryButtonText,
        IReadOnlyList<RepositoryConfigurationInfo> entries,
        bool isNameEditable,
        string initialName,
        string initialFilter,
        string selectedFamily,
        List<string>? families,
        bool allowDelete,
        bool showSkipOlderVersions,
        bool skipOlderVersions,
        string? secondaryButtonText,
        bool showSearch,
        Action<string>? filterChanged)
    {
        UiTextCatalog texts = UiLanguageService.Instance.Texts;

        _entries = entries;
        _isNameEditable = isNameEditable;
        _initialFamily = selectedFamily;

        TextBlock titleTextBlock = new()
        {
            FontSize = 24,
            FontWeight = FontWeights.SemiBold,
            Text = title,
            TextWrapping = TextWrapping.Wrap
        };

        // Without a family list the selector is hidden and SelectedFamily stays the initial one.
        _familyComboBox = new ComboBox
        {
            ItemsSource = families,
            SelectedItem = families?.Contains(selectedFamily) == true ? selectedFamily : null,
            Visibility = families is null ? Visibility.Collapsed : Visibility.Visible,
            MinWidth = 200
        };
        ToolTipService.SetToolTip(_familyComboBox, texts.DeviceFamilyTooltip);
        // Attached after SelectedItem is set, so the initial family raises no event.
        _familyComboBox.SelectionChanged += (_, _) => FamilyChanged?.Invoke(this, SelectedFamily);

        _skipOlderVersionsCheckBox = new CheckBox
        {
            Content = texts.RepositoryPanelSkipOlderVersions,
            IsChecked = skipOlderVersions,
            Visibility = showSkipOlderVersions ? Visibility.Visible : Visibility.Collapsed
        };
        // Checked and Unchecked are attached after IsChecked is set, so the initial state raises
        // no event.
        _skipOlderVersionsCheckBox.Checked += (_, _) => SkipOlderVersionsChanged?.Invoke(this, true);
        _skipOlderVersionsCheckBox.Unchecked += (_, _) => SkipOlderVersionsChanged?.Invoke(this, false);

        StackPanel optionsRow = new()
        {
            Orientation = Orientation.Horizontal,
            Spacing = 16,
            Children = { _familyComboBox, _skipOlderVersionsCheckBox }
        };

        // A hidden search box filters nothing, so no entry is hidden by a filter the user cannot
        // see or clear.
        _searchTextBox = new TextBox
        {
            PlaceholderText = texts.RepositoryPanelSearchPlaceholder,
            Text = showSearch ? initialFilter : string.Empty,
            Visibility = showSearch ? Visibility.Visible : Visibility.Collapsed
        };
        _searchTextBox.TextChanged += (_, _) =>
        {
            // The host receives the raw text, while ShowEntries filters on the trimmed text; the
            // callback runs before the list is refreshed.
            filterChanged?.Invoke(_searchTextBox.Text);
            ShowEntries();
        };

        _nameTextBox = new TextBox
        {
            Header = texts.RepositoryPanelName,
            Text = initialName,
            Visibility = isNameEditable ? Visibility.Visible : Visibility.Collapsed
        };
        // Typing a name can be enough to enable Primary in export mode, so each edit re-checks the
        // buttons.
        _nameTextBox.TextChanged += (_, _) => UpdateButtons();

        _listView = new ListView
        {
            SelectionMode = ListViewSelectionMode.Single,
            ItemTemplate = CreateItemTemplate()
        };
        _listView.SelectionChanged += ListView_SelectionChanged;
        _listView.DoubleTapped += (_, _) =>
        {
            // A double tap acts only when Primary would be enabled, so it never applies an empty
            // name.
            if (SelectedName is not null)
            {
                RequestAction(PanelAction.Primary);
            }
        };

        _descriptionTextBlock = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Opacity = 0.75
        };

        Grid contentGrid = new() { ColumnSpacing = 16, RowSpacing = 8 };
        contentGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        contentGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        contentGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        contentGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        contentGrid.Children.Add(new TextBlock { Text = texts.RepositoryPanelEntries });
        TextBlock descriptionHeader = new() { Text = texts.RepositoryPanelDescription };
        Grid.SetColumn(descriptionHeader, 1);
        contentGrid.Children.Add(descriptionHeader);
        Grid.SetRow(_listView, 1);
        contentGrid.Children.Add(_listView);
        ScrollViewer descriptionScrollViewer = new()
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = _descriptionTextBlock
        };
        Grid.SetRow(descriptionScrollViewer, 1);
        Grid.SetColumn(descriptionScrollViewer, 1);
        contentGrid.Children.Add(descriptionScrollViewer);

        _deleteButton = new Button
        {
            Content = texts.RepositoryPanelDelete,
            MinWidth = 96,
            Visibility = allowDelete ? Visibility.Visible : Visibility.Collapsed
        };
        // The host reads SelectedEntry for the entry to delete, then usually calls UpdateEntries
        // with the remaining list.
        _deleteButton.Click += (_, _) => DeleteRequested?.Invoke(this, EventArgs.Empty);
        Button closeButton = new() { Content = texts.RepositoryPanelClose, MinWidth = 96 };
        // Close does not change LastAction, so it keeps None or an earlier action.
        closeButton.Click += (_, _) => CloseRequested?.Invoke(this, EventArgs.Empty);
        _secondaryButton = new Button
        {
            Content = secondaryButtonText,
            MinWidth = 96,
            Visibility = secondaryButtonText is null ? Visibility.Collapsed : Visibility.Visible
        };
        _secondaryButton.Click += (_, _) => RequestAction(PanelAction.Secondary);
        _primaryButton = new Button { Content = primaryButtonText, MinWidth = 96 };
        _primaryButton.Click += (_, _) => RequestAction(PanelAction.Primary);

        Grid actionRow = new() { ColumnSpacing = 8 };
        actionRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        actionRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        actionRow.Children.Add(_deleteButton);
        StackPanel rightActions = new()
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Children = { closeButton, _secondaryButton, _primaryButton }
        };
        Grid.SetColumn(rightActions, 1);
        actionRow.Children.Add(rightActions);

        Grid rootGrid = new()
        {
            RowSpacing = 12,
            RowDefinitions =
            {
                new RowDefinition { Height = GridLength.Auto },
                new RowDefinition { Height = GridLength.Auto },
                new RowDefinition { Height = GridLength.Auto },
                new RowDefinition { Height = GridLength.Auto },
                new RowDefinition { Height = new GridLength(1, GridUnitType.Star) },
                new RowDefinition { Height = GridLength.Auto }
            }
        };
        rootGrid.Children.Add(titleTextBlock);
        Grid.SetRow(optionsRow, 1);
        rootGrid.Children.Add(optionsRow);
        Grid.SetRow(_searchTextBox, 2);
        rootGrid.Children.Add(_searchTextBox);
        Grid.SetRow(_nameTextBox, 3);
        rootGrid.Children.Add(_nameTextBox);
        Grid.SetRow(contentGrid, 4);
        rootGrid.Children.Add(contentGrid);
        Grid.SetRow(actionRow, 5);
        rootGrid.Children.Add(actionRow);

        Content = rootGrid;
        KeyDown += Panel_KeyDown;
        // Called last because it reads the search box and list, and UpdateButtons touches all
        // three buttons.
        ShowEntries();
    }

    /// <summary>
    /// Replaces the list, e.g. after a family change or a delete; the selected entry stays selected
    /// while the new list still holds its name.
    /// </summary>
    public void UpdateEntries(IReadOnlyList<RepositoryConfigurationInfo> entries)
    {
        _entries = entries;
        ShowEntries();
    }

    private void ShowEntries()
    {
        // The selected name is captured before ItemsSource is replaced, which changes what
        // SelectedEntry returns.
        string selectedName = SelectedEntryName;
        string filter = _searchTextBox.Text.Trim();
        // An empty filter shows everything; otherwise Name, DisplayName or Description must
        // contain it, ignoring case, so "gps" matches "GPS tracker".
        List<RepositoryConfigurationInfo> shown = _entries
            .Where(entry => filter.Length == 0
                || entry.Name.Contains(filter, StringComparison.OrdinalIgnoreCase)
                || entry.DisplayName.Contains(filter, StringComparison.OrdinalIgnoreCase)
                || entry.Description.Contains(filter, StringComparison.OrdinalIgnoreCase))
            .ToList();
        _listView.ItemsSource = shown;
        // An editable name is not overwritten by a first entry the user never picked.
        _listView.SelectedItem = shown.FirstOrDefault(entry => entry.Name == selectedName)
            ?? (_isNameEditable ? null : shown.FirstOrDefault());
        // Called explicitly in case the selection did not change and SelectionChanged therefore
        // did not fire.
        UpdateButtons();
    }

    private void ListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        RepositoryConfigurationInfo? entry = SelectedEntry;
        // The description is cleared when the selection goes away, so no stale text remains.
        _descriptionTextBlock.Text = entry?.Description ?? string.Empty;
        // Picking an entry in export mode takes its name, so the export overwrites it.
        if (_isNameEditable && entry is not null)
        {
            // Setting the text raises TextChanged, which calls UpdateButtons as well.
            _nameTextBox.Text = entry.Name;
        }

        UpdateButtons();
    }

    private void UpdateButtons()
    {
        // Pick mode needs a selected entry, while export mode needs only a non-blank typed name.
        _primaryButton.IsEnabled = SelectedName is not null;
        _secondaryButton.IsEnabled = _secondaryButtonAvailabilityEnabled && SelectedEntry is not null;
        // Delete follows the selection alone, even in export mode.
        _deleteButton.IsEnabled = SelectedEntry is not null;
    }

    private void RequestAction(PanelAction action)
    {
        // Set before the event is raised, so handlers that read LastAction see the action in
        // progress.
        LastAction = action;
        (action == PanelAction.Secondary ? SecondaryActionRequested : ApplyRequested)?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Parsed from XAML because DataTemplate content cannot be built in code; the bindings resolve
    /// against RepositoryConfigurationInfo at run time.
    /// </summary>
    private static DataTemplate CreateItemTemplate()
    {
        // DisplayName, ReleaseDate, ResumeHintText and ResumeHintVisibility are bound by name. A
        // renamed property shows nothing rather than failing to compile.
        string xaml = """
                       <DataTemplate xmlns="http://schemas.microsoft.com/winfx/2006/xaml/presentation">
                           <StackPanel Padding="0,3,0,3">
                               <TextBlock FontWeight="SemiBold" Text="{Binding DisplayName}" />
                               <TextBlock FontSize="12" Opacity="0.7" Text="{Binding ReleaseDate}" />
                               <TextBlock FontSize="12" Opacity="0.7" Text="{Binding ResumeHintText}" Visibility="{Binding ResumeHintVisibility}" />
                           </StackPanel>
                       </DataTemplate>
                       """;
        // XamlReader.Load throws on malformed XAML; the default namespace lets it resolve the
        // elements.
        return (DataTemplate)XamlReader.Load(xaml);
    }

    private void Panel_KeyDown(object sender, KeyRoutedEventArgs e)
    {
        if (e.Key == Windows.System.VirtualKey.Escape)
        {
            // Handled, so the host window does not act on the same Escape again.
            e.Handled = true;
            // Escape closes in the same way as the Close button, without changing LastAction.
            CloseRequested?.Invoke(this, EventArgs.Empty);
        }
    }
}
