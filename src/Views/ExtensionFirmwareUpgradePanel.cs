/*
 * A WinUI control, built entirely in code, lets the user pick an extension operation, query its
 * firmware status, browse repository firmware entries with their descriptions, and ask for an
 * upgrade. Choosing an operation clears the panel and loads entries asynchronously through
 * MainViewModel. A generation counter drops results from loads that a later selection has
 * superseded. Picking an entry fills the description and enables the upgrade button. The panel
 * never upgrades anything itself: it raises ApplyRequested or CloseRequested, and the host reads
 * SelectedOperation and SelectedEntryName to act.
 */
using System;
using System.Collections.Generic;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Markup;
using TorveNia.Models;
using TorveNia.Services;
using TorveNia.ViewModels;

namespace TorveNia.Views;

public sealed class ExtensionFirmwareUpgradePanel : UserControl
{
    private readonly MainViewModel _viewModel;
    private readonly ComboBox _operationComboBox;
    private readonly Button _getButton;
    private readonly ProgressRing _getProgressRing;
    private readonly TextBox _statusTextBox;
    private readonly ListView _listView;
    private readonly TextBlock _descriptionTextBlock;
    private readonly ScrollViewer _descriptionScrollViewer;
    private readonly Button _applyButton;
    /// <summary>
    /// Incremented by each selection change that has an operation. A pending load compares its
    /// captured value with this field and discards its result if a newer load has started since.
    /// </summary>
    private int _loadGeneration;

    /// <summary>
    /// Raised by the close button and by Escape; the panel does not hide or remove itself.
    /// </summary>
    public event EventHandler? CloseRequested;
    /// <summary>
    /// Raised by the upgrade button, and by a double-tap on the list while that button is enabled.
    /// </summary>
    public event EventHandler? ApplyRequested;

    public AdvancedOperationDefinition? SelectedOperation => _operationComboBox.SelectedItem as AdvancedOperationDefinition;

    /// <summary>
    /// Empty string when nothing is selected, so callers need no null check.
    /// </summary>
    public string SelectedEntryName => (_listView.SelectedItem as RepositoryConfigurationInfo)?.Name ?? string.Empty;

    public ExtensionFirmwareUpgradePanel(MainViewModel viewModel, IReadOnlyList<AdvancedOperationDefinition> operations)
    {
        // Labels are copied from the catalog once, here; nothing in this control reassigns them
        // later.
        UiTextCatalog texts = UiLanguageService.Instance.Texts;

        _viewModel = viewModel;

        StackPanel titlePanel = new()
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            VerticalAlignment = VerticalAlignment.Center
        };
        titlePanel.Children.Add(new TextBlock
        {
            FontSize = 24,
            FontWeight = FontWeights.SemiBold,
            Text = texts.ExtensionUpgradeTitle,
            TextWrapping = TextWrapping.Wrap
        });

        // DisplayMemberPath makes each AdvancedOperationDefinition show its Name in the drop-down.
        _operationComboBox = new ComboBox
        {
            Header = texts.ExtensionLabel,
            DisplayMemberPath = nameof(AdvancedOperationDefinition.Name),
            ItemsSource = operations
        };
        _operationComboBox.SelectionChanged += OperationComboBox_SelectionChanged;

        _getProgressRing = new ProgressRing
        {
            Width = 12,
            Height = 12,
            IsActive = false,
            Visibility = Visibility.Collapsed,
            VerticalAlignment = VerticalAlignment.Center
        };

        // Starts disabled; the selection handler enables it only for operations that have
        // SupportsGet set and a Pid value.
        _getButton = new Button
        {
            MinWidth = 96,
            HorizontalAlignment = HorizontalAlignment.Left,
            IsEnabled = false,
            Content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                VerticalAlignment = VerticalAlignment.Center,
                Children =
                {
                    new TextBlock
                    {
                        Text = texts.ExtensionGet,
                        VerticalAlignment = VerticalAlignment.Center
                    },
                    _getProgressRing
                }
            }
        };
        _getButton.Click += GetButton_Click;

        // Read-only and NoWrap, so a long status stays on one line inside the star-sized column.
        _statusTextBox = new TextBox
        {
            IsReadOnly = true,
            PlaceholderText = texts.ExtensionStatusPlaceholder,
            TextWrapping = TextWrapping.NoWrap,
            VerticalAlignment = VerticalAlignment.Center
        };

        _listView = new ListView
        {
            SelectionMode = ListViewSelectionMode.Single,
            ItemContainerStyle = CreateCompactItemContainerStyle(),
            ItemTemplate = CreateItemTemplate()
        };
        _listView.SelectionChanged += ListView_SelectionChanged;
        _listView.DoubleTapped += ListView_DoubleTapped;

        _descriptionTextBlock = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Opacity = 0.75
        };
        // Wrapped text changes height when its width or content changes, so the scroll to the end
        // is repeated after each resize.
        _descriptionTextBlock.SizeChanged += DescriptionTextBlock_SizeChanged;

        Grid firmwareActionRow = new()
        {
            RowSpacing = 8,
            ColumnSpacing = 12
        };
        firmwareActionRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        firmwareActionRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        firmwareActionRow.Children.Add(_getButton);
        Grid.SetColumn(_statusTextBox, 1);
        firmwareActionRow.Children.Add(_statusTextBox);

        Grid contentGrid = new()
        {
            ColumnSpacing = 16
        };
        // The entry list gets a fixed 220-unit column and the description takes the remaining
        // width.
        contentGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(220) });
        contentGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        Grid listColumn = new()
        {
            RowSpacing = 8
        };
        listColumn.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        listColumn.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        listColumn.Children.Add(new TextBlock { Text = texts.RepositoryPanelEntries });
        listColumn.Children.Add(_listView);
        Grid.SetRow(_listView, 1);

        Grid descriptionColumn = new()
        {
            RowSpacing = 8
        };
        descriptionColumn.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        descriptionColumn.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        descriptionColumn.Children.Add(new TextBlock { Text = texts.RepositoryPanelDescription });
        _descriptionScrollViewer = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollMode = ScrollMode.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            HorizontalScrollMode = ScrollMode.Disabled,
            Content = _descriptionTextBlock
        };
        descriptionColumn.Children.Add(_descriptionScrollViewer);
        Grid.SetRow(_descriptionScrollViewer, 1);

        contentGrid.Children.Add(listColumn);
        Grid.SetColumn(descriptionColumn, 1);
        contentGrid.Children.Add(descriptionColumn);

        Button closeButton = new()
        {
            Content = texts.ExtensionClose,
            MinWidth = 96
        };
        closeButton.Click += (_, _) => CloseRequested?.Invoke(this, EventArgs.Empty);

        _applyButton = new Button
        {
            Content = texts.ExtensionUpgrade,
            MinWidth = 96,
            IsEnabled = false
        };
        _applyButton.Click += (_, _) => ApplyRequested?.Invoke(this, EventArgs.Empty);

        StackPanel actionPanel = new()
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 8,
            Children =
            {
                closeButton,
                _applyButton
            }
        };

        // Row 3 gets no child; the star-sized row 4 gives the list and description all leftover
        // height.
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
        rootGrid.Children.Add(titlePanel);
        rootGrid.Children.Add(_operationComboBox);
        Grid.SetRow(_operationComboBox, 1);
        rootGrid.Children.Add(firmwareActionRow);
        Grid.SetRow(firmwareActionRow, 2);
        rootGrid.Children.Add(contentGrid);
        Grid.SetRow(contentGrid, 4);
        rootGrid.Children.Add(actionPanel);
        Grid.SetRow(actionPanel, 5);

        Content = rootGrid;
        // KeyDown bubbles up from focused children, so Escape pressed anywhere inside the panel
        // reaches this handler.
        KeyDown += Panel_KeyDown;

        if (operations.Count > 0)
        {
            // Setting the index raises SelectionChanged, which starts the first entry load. With
            // no operations, the list stays empty and both action buttons stay disabled.
            _operationComboBox.SelectedIndex = 0;
        }
    }

    private async void OperationComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Every dependent control is reset before the await, so status, entries and description
        // from the previous operation never show beside the new one.
        _statusTextBox.Text = string.Empty;
        _getButton.IsEnabled = SelectedOperation?.SupportsGet == true && SelectedOperation.Pid.HasValue;
        _applyButton.IsEnabled = false;
        _descriptionTextBlock.Text = string.Empty;
        _listView.ItemsSource = null;

        if (SelectedOperation is null)
        {
            return;
        }

        // Example: select A (generation 1), then B (generation 2) before A's load returns. A's
        // continuation sees 1 != 2 and returns without touching B's list.
        int generation = ++_loadGeneration;
        try
        {
            IReadOnlyList<RepositoryConfigurationInfo> entries = await _viewModel.GetExtensionRepositoryFirmwareEntriesAsync(SelectedOperation);
            if (generation != _loadGeneration)
            {
                return;
            }

            _listView.ItemsSource = entries;
            if (entries.Count > 0)
            {
                // Selecting and scrolling to the first entry gives the user a default choice.
                // ApplySelection is also called directly, so the description and upgrade button
                // match entries[0].
                _listView.SelectedItem = entries[0];
                _listView.ScrollIntoView(entries[0]);
                ApplySelection(entries[0]);
            }
            else
            {
                // No entries: the description is cleared and upgrade stays disabled.
                ApplySelection(null);
            }
        }
        catch (Exception ex)
        {
            // A failure from a superseded load is ignored, so it cannot overwrite the newer
            // operation's state.
            if (generation != _loadGeneration)
            {
                return;
            }

            // The message goes both to the panel and to the view model's status text.
            _descriptionTextBlock.Text = ex.Message;
            _viewModel.StatusText = ex.Message;
        }
    }

    private async void GetButton_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedOperation is null)
        {
            return;
        }

        // The button stays disabled and the ring spins while the request runs, so this button
        // cannot start overlapping status queries.
        _getButton.IsEnabled = false;
        _getProgressRing.Visibility = Visibility.Visible;
        _getProgressRing.IsActive = true;
        try
        {
            // If the extension changes during the await, the status for the earlier extension
            // is dropped, so the box the selection change cleared stays clear.
            var operation = SelectedOperation;
            var status = await _viewModel.GetExtensionFirmwareStatusAsync(operation);
            if (ReferenceEquals(operation, SelectedOperation))
            {
                _statusTextBox.Text = status;
            }
        }
        catch (Exception ex)
        {
            _statusTextBox.Text = ex.Message;
            _viewModel.StatusText = ex.Message;
        }
        finally
        {
            _getProgressRing.IsActive = false;
            _getProgressRing.Visibility = Visibility.Collapsed;
            // Re-evaluated against the current selection, which may differ from the operation that
            // was just queried.
            _getButton.IsEnabled = SelectedOperation?.SupportsGet == true && SelectedOperation.Pid.HasValue;
        }
    }

    /// <summary>
    /// Also fires when ItemsSource is set to null; ApplySelection then receives null and disables
    /// upgrade.
    /// </summary>
    private void ListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        ApplySelection(_listView.SelectedItem as RepositoryConfigurationInfo);
    }

    private void ListView_DoubleTapped(object sender, DoubleTappedRoutedEventArgs e)
    {
        // Uses the button's enabled state as the rule, so a double-tap forwards only when both an
        // entry and an operation are selected.
        if (_applyButton.IsEnabled)
        {
            ApplyRequested?.Invoke(this, EventArgs.Empty);
        }
    }

    private void ApplySelection(RepositoryConfigurationInfo? entry)
    {
        // A null or whitespace-only description shows as empty text.
        _descriptionTextBlock.Text = string.IsNullOrWhiteSpace(entry?.Description)
            ? string.Empty
            : entry.Description;
        ScrollDescriptionToBottom();
        // Upgrade needs both an entry and an operation; SelectedOperation can be null if the combo
        // box selection was cleared.
        _applyButton.IsEnabled = entry is not null && SelectedOperation is not null;
    }

    /// <summary>
    /// Removes the default ListViewItem minimum height and trims padding and margin, making rows
    /// dense enough for the 220-wide list.
    /// </summary>
    private static Style CreateCompactItemContainerStyle()
    {
        Style style = new(typeof(ListViewItem));
        style.Setters.Add(new Setter(MinHeightProperty, 0d));
        style.Setters.Add(new Setter(PaddingProperty, new Thickness(10, 3, 0, 3)));
        style.Setters.Add(new Setter(MarginProperty, new Thickness(0)));
        style.Setters.Add(new Setter(HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch));
        return style;
    }

    /// <summary>
    /// The template is parsed from XAML at runtime. {Binding DisplayName} resolves against each
    /// RepositoryConfigurationInfo item, while the combo box shows Name instead.
    /// </summary>
    private static DataTemplate CreateItemTemplate()
    {
        string xaml = """
                       <DataTemplate xmlns="http://schemas.microsoft.com/winfx/2006/xaml/presentation"
                                     xmlns:x="http://schemas.microsoft.com/winfx/2006/xaml">
                           <Grid MinHeight="0"
                                 Padding="4,1,4,1"
                                 HorizontalAlignment="Stretch">
                               <Grid.ColumnDefinitions>
                                   <ColumnDefinition Width="*" />
                               </Grid.ColumnDefinitions>
                               <TextBlock FontSize="13"
                                          FontWeight="SemiBold"
                                          LineHeight="16"
                                          Text="{Binding DisplayName}" />
                           </Grid>
                       </DataTemplate>
                       """;
        // XamlReader.Load returns an object; the cast holds because the markup's root element is a
        // DataTemplate.
        return (DataTemplate)XamlReader.Load(xaml);
    }

    private void DescriptionTextBlock_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        ScrollDescriptionToBottom();
    }

    /// <summary>
    /// The scroll is queued on the dispatcher rather than run inline, so ScrollableHeight reflects
    /// the new text after layout. A vertical offset of ScrollableHeight is the end of the content;
    /// the null arguments leave the horizontal offset and zoom unchanged.
    /// </summary>
    private void ScrollDescriptionToBottom()
    {
        DispatcherQueue.TryEnqueue(() =>
        {
            _descriptionScrollViewer.ChangeView(null, _descriptionScrollViewer.ScrollableHeight, null, disableAnimation: true);
        });
    }

    private void Panel_KeyDown(object sender, KeyRoutedEventArgs e)
    {
        // Marking the key handled stops Escape from bubbling further to the host.
        if (e.Key == Windows.System.VirtualKey.Escape)
        {
            e.Handled = true;
            CloseRequested?.Invoke(this, EventArgs.Empty);
        }
    }
}
