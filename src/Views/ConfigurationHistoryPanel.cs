/*
 * Lets the user search a device's configuration history and pick one entry to download; the panel
 * itself only raises events and shows results. Enter in the identifier box or the Search button
 * raises SearchRequested. The host then reads SearchKind and Identifier, calls SetBusy around its
 * work, and calls UpdateEntries or SetStatus with the outcome. Selecting an entry enables
 * Download; the button or a double tap raises DownloadRequested, and the host reads SelectedEntry.
 * The _isBusy flag is shared by the Enter key handler and UpdateButtons, so nothing can be
 * requested while a search is in progress.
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
/// Searches the repository's configuration history of a device by IMEI, id or serial number and
/// picks an entry to download. The host runs the search on <see cref="SearchRequested"/> and
/// reports back through <see cref="SetBusy"/>, <see cref="SetStatus"/> and
/// <see cref="UpdateEntries"/>.
/// </summary>
public sealed class ConfigurationHistoryPanel : UserControl
{
    /// <summary>
    /// Text used to prefill the identifier box for each search kind; a kind with no entry gives an
    /// empty box.
    /// </summary>
    private readonly IReadOnlyDictionary<ConfigurationHistorySearchKind, string> _suggestedIdentifiers;
    private readonly ComboBox _kindComboBox;
    private readonly TextBox _identifierTextBox;
    private readonly Button _searchButton;
    private readonly ProgressRing _searchProgressRing;
    private readonly TextBlock _statusTextBlock;
    private readonly ListView _listView;
    private readonly Button _downloadButton;
    /// <summary>
    /// Set only by SetBusy; read by the Enter handler and UpdateButtons.
    /// </summary>
    private bool _isBusy;

    public event EventHandler? SearchRequested;
    public event EventHandler? CloseRequested;
    public event EventHandler? DownloadRequested;

    public ConfigurationHistorySearchKind SearchKind => (ConfigurationHistorySearchKind)_kindComboBox.SelectedIndex;

    /// <summary>
    /// Trimmed, so spaces around a pasted value are not passed to the host.
    /// </summary>
    public string Identifier => _identifierTextBox.Text.Trim();

    /// <summary>
    /// Null when nothing is selected, including right after an empty result.
    /// </summary>
    public ConfigurationHistoryEntry? SelectedEntry => _listView.SelectedItem as ConfigurationHistoryEntry;

    public ConfigurationHistoryPanel(
        IReadOnlyDictionary<ConfigurationHistorySearchKind, string> suggestedIdentifiers,
        ConfigurationHistorySearchKind initialKind)
    {
        UiTextCatalog texts = UiLanguageService.Instance.Texts;

        _suggestedIdentifiers = suggestedIdentifiers;

        TextBlock titleTextBlock = new()
        {
            FontSize = 24,
            FontWeight = FontWeights.SemiBold,
            Text = texts.ConfigurationHistoryEntries,
            TextWrapping = TextWrapping.Wrap
        };

        // The items follow the enum's order, so SelectedIndex is the search kind.
        _kindComboBox = new ComboBox
        {
            Header = texts.ConfigurationHistoryType,
            ItemsSource = new[] { texts.FlyoutImei, texts.ConfigurationHistoryKindId, texts.FlyoutSerialNo },
            SelectedIndex = (int)initialKind,
            MinWidth = 160
        };

        _identifierTextBox = new TextBox
        {
            Header = texts.ConfigurationHistoryIdentifier,
            Text = GetSuggestedIdentifier(initialKind)
        };
        // Changing the kind replaces anything the user typed with the suggestion for the new kind.
        _kindComboBox.SelectionChanged += (_, _) => _identifierTextBox.Text = GetSuggestedIdentifier(SearchKind);
        _identifierTextBox.KeyDown += (_, e) =>
        {
            // The Search button is disabled while busy, but Enter in the text box bypasses it, so
            // busy is checked here as well.
            if (e.Key == Windows.System.VirtualKey.Enter && !_isBusy)
            {
                // Marked handled so the same Enter is not processed further up the tree.
                e.Handled = true;
                SearchRequested?.Invoke(this, EventArgs.Empty);
            }
        };

        // A small ring inside the Search button; it is collapsed when idle so it takes no width.
        _searchProgressRing = new ProgressRing
        {
            Width = 12,
            Height = 12,
            IsActive = false,
            Visibility = Visibility.Collapsed
        };
        _searchButton = new Button
        {
            MinWidth = 96,
            VerticalAlignment = VerticalAlignment.Bottom,
            Content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                Children =
                {
                    new TextBlock { Text = texts.ConfigurationHistorySearch },
                    _searchProgressRing
                }
            }
        };
        // No busy check is needed here because UpdateButtons disables the button while busy.
        _searchButton.Click += (_, _) => SearchRequested?.Invoke(this, EventArgs.Empty);

        Grid searchRow = new() { ColumnSpacing = 12 };
        searchRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        searchRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        searchRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        searchRow.Children.Add(_kindComboBox);
        Grid.SetColumn(_identifierTextBox, 1);
        searchRow.Children.Add(_identifierTextBox);
        Grid.SetColumn(_searchButton, 2);
        searchRow.Children.Add(_searchButton);

        _statusTextBlock = new TextBlock
        {
            Opacity = 0.75,
            TextWrapping = TextWrapping.Wrap
        };

        // The columns match the item template's.
        Grid columnHeader = new() { ColumnSpacing = 12, Padding = new Thickness(12, 0, 12, 0) };
        // The fixed 180-pixel date column must stay equal to the item template's first column, or
        // the headers drift out of line.
        columnHeader.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(180) });
        columnHeader.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        columnHeader.Children.Add(new TextBlock { Text = texts.ConfigurationHistoryDate, FontWeight = FontWeights.SemiBold });
        TextBlock actionHeader = new() { Text = texts.ConfigurationHistoryAction, FontWeight = FontWeights.SemiBold };
        Grid.SetColumn(actionHeader, 1);
        columnHeader.Children.Add(actionHeader);

        _listView = new ListView
        {
            SelectionMode = ListViewSelectionMode.Single,
            ItemTemplate = CreateItemTemplate()
        };
        // Any change of selection re-evaluates whether Download may be used.
        _listView.SelectionChanged += (_, _) => UpdateButtons();

        Button closeButton = new() { Content = texts.Close, MinWidth = 96 };
        closeButton.Click += (_, _) => CloseRequested?.Invoke(this, EventArgs.Empty);
        _downloadButton = new Button { Content = texts.ConfigurationHistoryDownload, MinWidth = 96, IsEnabled = false };
        _downloadButton.Click += (_, _) => DownloadRequested?.Invoke(this, EventArgs.Empty);
        _listView.DoubleTapped += (_, _) =>
        {
            // Uses the button's enabled state, so a double tap follows the same rule: not busy and
            // an entry selected.
            if (_downloadButton.IsEnabled)
            {
                DownloadRequested?.Invoke(this, EventArgs.Empty);
            }
        };
        StackPanel actionPanel = new()
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 8,
            Children = { closeButton, _downloadButton }
        };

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
        Grid.SetRow(searchRow, 1);
        rootGrid.Children.Add(searchRow);
        Grid.SetRow(_statusTextBlock, 2);
        rootGrid.Children.Add(_statusTextBlock);
        Grid.SetRow(columnHeader, 3);
        rootGrid.Children.Add(columnHeader);
        Grid.SetRow(_listView, 4);
        rootGrid.Children.Add(_listView);
        Grid.SetRow(actionPanel, 5);
        rootGrid.Children.Add(actionPanel);

        Content = rootGrid;
        KeyDown += Panel_KeyDown;
    }

    /// <summary>
    /// While busy, Search and Download are disabled and the ring turns.
    /// </summary>
    public void SetBusy(bool isBusy)
    {
        // The flag is set before UpdateButtons, which reads it.
        _isBusy = isBusy;
        _searchProgressRing.IsActive = isBusy;
        _searchProgressRing.Visibility = isBusy ? Visibility.Visible : Visibility.Collapsed;
        // For example, SetBusy(false) after a search re-enables Search and, if an entry is still
        // selected, Download.
        UpdateButtons();
    }

    public void SetStatus(string status)
    {
        _statusTextBlock.Text = status;
    }

    /// <summary>
    /// Shows the found entries and says how many there are.
    /// </summary>
    public void UpdateEntries(IReadOnlyList<ConfigurationHistoryEntry> entries)
    {
        UiTextCatalog texts = UiLanguageService.Instance.Texts;
        // Called after the new list is set, so the button states match it.
        _listView.ItemsSource = entries;
        // For example, zero entries shows the no-entries text, and five entries shows the loaded
        // text for 5.
        SetStatus(entries.Count == 0 ? texts.ConfigurationHistoryNoEntries : texts.ConfigurationHistoryEntriesLoaded(entries.Count));
        UpdateButtons();
    }

    private string GetSuggestedIdentifier(ConfigurationHistorySearchKind kind)
        => _suggestedIdentifiers.TryGetValue(kind, out string? identifier) ? identifier : string.Empty;

    private void UpdateButtons()
    {
        _searchButton.IsEnabled = !_isBusy;
        // Download needs both an idle panel and a selected entry.
        _downloadButton.IsEnabled = !_isBusy && SelectedEntry is not null;
    }

    /// <summary>
    /// Parsed from XAML because DataTemplate content cannot be built in code; the columns match
    /// the header's.
    /// </summary>
    private static DataTemplate CreateItemTemplate()
    {
        // LocalTimestamp and Action are bound by name on ConfigurationHistoryEntry at run time. A
        // renamed property shows blank text rather than failing to compile.
        string xaml = """
                       <DataTemplate xmlns="http://schemas.microsoft.com/winfx/2006/xaml/presentation">
                           <Grid ColumnSpacing="12">
                               <Grid.ColumnDefinitions>
                                   <ColumnDefinition Width="180" />
                                   <ColumnDefinition Width="*" />
                               </Grid.ColumnDefinitions>
                               <TextBlock Text="{Binding LocalTimestamp}" />
                               <TextBlock Grid.Column="1" Text="{Binding Action}" />
                           </Grid>
                       </DataTemplate>
                       """;
        // XamlReader.Load throws on malformed XAML; the default namespace on the root is what lets
        // it resolve the elements.
        return (DataTemplate)XamlReader.Load(xaml);
    }

    private void Panel_KeyDown(object sender, KeyRoutedEventArgs e)
    {
        if (e.Key == Windows.System.VirtualKey.Escape)
        {
            // Handled, so the host window does not act on the same Escape again.
            e.Handled = true;
            // Closing only raises the event; the host decides what to do.
            CloseRequested?.Invoke(this, EventArgs.Empty);
        }
    }
}
