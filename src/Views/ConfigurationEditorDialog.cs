/*
 * Hosts an editor for one configuration value written as comma-separated text, in one of two modes
 * chosen by the editor definition's Kind. In "flag-list" mode each choice from a named source
 * becomes a check box, and a text filter and a show-selected toggle narrow the visible rows. In
 * every other mode each field definition becomes a labelled row, with a combo box when the field
 * names a source and a text box otherwise. The constructor splits the incoming value across those
 * rows, and ResultText rebuilds the comma-joined value from the rows' live state each time it is
 * read. For editors named CanFilter or CanFilterEx a status bar draws an eight-byte frame map of
 * the selected bit range, and the host decides what Apply and Cancel do through the two events.
 */
using Microsoft.UI.Text;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using TorveNia.Services;
using Windows.UI;

namespace TorveNia.Views;

public sealed class ConfigurationEditorDialog : UserControl
{
    /// <summary>
    /// Subtracted from the scroll viewer's actual width so that fixed row widths fit inside its
    /// content area.
    /// </summary>
    private const double RowHorizontalPadding = 24;
    /// <summary>
    /// Width kept free for the right-aligned check box when a check-box row's label column is
    /// sized.
    /// </summary>
    private const double CheckBoxColumnReservedWidth = 52;
    private const double MinimumCheckBoxLabelWidth = 120;
    /// <summary>
    /// Together with the editor minimum below, keeps form rows from shrinking either column under
    /// 120 on narrow dialogs.
    /// </summary>
    private const double MinimumFormLabelWidth = 120;
    private const double MinimumFormEditorWidth = 120;

    /// <summary>
    /// Kind picks the mode, Name picks the status-bar text, and Source, Fields and Width drive row
    /// building and column sizing.
    /// </summary>
    private readonly ConfigurationDialogService.ConfigurationEditorDefinition _editor;
    /// <summary>
    /// Named choice lists looked up by GetSource; the name "CanConfigTypes" is never read from here
    /// because it is loaded from a catalog file instead.
    /// </summary>
    private readonly IReadOnlyDictionary<string, IReadOnlyList<ConfigurationDialogService.ConfigurationEditorChoice>> _sources;
    /// <summary>
    /// Read only while the check boxes are built to set their initial state; toggling a box later
    /// does not update this set.
    /// </summary>
    private readonly HashSet<int> _selectedFlagIds;
    private readonly string _parameterName;
    private readonly string _documentationUrl;
    /// <summary>
    /// One entry per field or per flag choice, in display order, and BuildResult writes values in
    /// this same order.
    /// </summary>
    private readonly List<RowState> _rows = [];
    /// <summary>
    /// Pairs each flag row with its "id: label" text so the filter can match without reading the
    /// row's controls.
    /// </summary>
    private readonly List<(Grid Row, string Text)> _flagRows = [];
    private readonly StackPanel _rowsPanel;
    private readonly ScrollViewer _rowsScrollViewer;
    /// <summary>
    /// Assigned by CreateRowsHost while the layout grid is being initialised, so ApplyRowsHostTheme
    /// checks for null before using it.
    /// </summary>
    private Border _rowsHostBorder = null!;
    private readonly Border _statusBar;
    private readonly TextBlock _statusTextBlock;
    private readonly Grid _filterHost;
    private readonly TextBox _filterTextBox;
    private readonly CheckBox _showSelectedOnlyCheckBox;
    private readonly TextBlock _titleTextBlock;
    private readonly HyperlinkButton _documentationLinkButton;
    private readonly Button _applyButton;
    private readonly Button _cancelButton;
    /// <summary>
    /// Chooses Motorola rather than Intel bit numbering in the CanFilter status text, and changes
    /// only when the status bar is tapped.
    /// </summary>
    private bool _showMotorolaLayout;
    /// <summary>
    /// Lets catalog JSON use any casing for the Pid, Index and Label properties.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions CanConfigJsonOptions = new()
    {
        PropertyNameCaseInsensitive = true
    };

    /// <summary>
    /// The control never closes itself; the Apply and Cancel buttons only raise these, and the host
    /// reads ResultText after ApplyRequested.
    /// </summary>
    public event EventHandler? ApplyRequested;
    public event EventHandler? CancelRequested;

    public string ResultText => BuildResult();

    public ConfigurationEditorDialog(
        string parameterName,
        string documentationUrl,
        ConfigurationDialogService.ConfigurationEditorDefinition editor,
        IReadOnlyDictionary<string, IReadOnlyList<ConfigurationDialogService.ConfigurationEditorChoice>> sources,
        string currentValue)
    {
        _parameterName = parameterName;
        _documentationUrl = documentationUrl;
        _editor = editor;
        _sources = sources;
        // Must run before BuildRows, which reads this set to check the matching flag boxes.
        _selectedFlagIds = ParseFlagIds(currentValue);

        _titleTextBlock = new TextBlock
        {
            FontSize = 24,
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap
        };

        _documentationLinkButton = new HyperlinkButton
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            Padding = new Thickness(0)
        };

        // Flag lists get tighter spacing because they can hold many short check-box rows.
        _rowsPanel = new StackPanel
        {
            Spacing = string.Equals(_editor.Kind, "flag-list", StringComparison.Ordinal) ? 2 : 4
        };

        // The 36-unit left padding keeps typed text clear of the icon that is overlaid at the
        // box's left edge.
        _filterTextBox = new TextBox
        {
            MinHeight = 32,
            Padding = new Thickness(36, 6, 12, 6),
            VerticalContentAlignment = VerticalAlignment.Center
        };

        _filterTextBox.TextChanged += (_, _) => ApplyFlagFilter();

        _filterHost = new Grid
        {
            Visibility = string.Equals(_editor.Kind, "flag-list", StringComparison.Ordinal)
                ? Visibility.Visible
                : Visibility.Collapsed
        };
        _filterHost.Children.Add(_filterTextBox);
        // The icon ignores hit testing so clicks at that spot still reach the text box beneath it.
        _filterHost.Children.Add(new FontIcon
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            FontSize = 11,
            Margin = new Thickness(12, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Glyph = "\uE721",
            Opacity = 0.6,
            IsHitTestVisible = false
        });

        _showSelectedOnlyCheckBox = new CheckBox
        {
            IsChecked = false,
            VerticalAlignment = VerticalAlignment.Center,
            Visibility = string.Equals(_editor.Kind, "flag-list", StringComparison.Ordinal)
                ? Visibility.Visible
                : Visibility.Collapsed
        };

        _showSelectedOnlyCheckBox.Checked += (_, _) => ApplyFlagFilter();
        _showSelectedOnlyCheckBox.Unchecked += (_, _) => ApplyFlagFilter();

        _rowsScrollViewer = new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            HorizontalScrollMode = ScrollMode.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollMode = ScrollMode.Enabled,
            Content = _rowsPanel
        };
        // Fixed row widths depend on the viewer's actual width, so they are recomputed each time
        // it resizes, including the first layout pass.
        _rowsScrollViewer.SizeChanged += (_, _) => UpdateRowWidths();

        _statusTextBlock = new TextBlock
        {
            Opacity = 0.82,
            TextWrapping = TextWrapping.WrapWholeWords
        };

        _statusBar = new Border
        {
            Padding = new Thickness(10, 6, 10, 6),
            Background = (Brush)Application.Current.Resources["ControlFillColorSecondaryBrush"],
            BorderBrush = (Brush)Application.Current.Resources["CardStrokeColorDefaultBrush"],
            BorderThickness = new Thickness(1, 1, 1, 0),
            Child = _statusTextBlock,
            Visibility = Visibility.Collapsed
        };
        // Only CanFilter offers the toggle; CanFilterEx takes its layout from the ResultMode2
        // field, so a tap there changes nothing.
        _statusBar.Tapped += (_, _) =>
        {
            if (!SupportsStatusBarToggle())
            {
                return;
            }

            _showMotorolaLayout = !_showMotorolaLayout;
            UpdateStatusText();
        };

        _applyButton = new Button
        {
            MinWidth = 96
        };
        _applyButton.Click += (_, _) => ApplyRequested?.Invoke(this, EventArgs.Empty);

        _cancelButton = new Button
        {
            MinWidth = 96
        };
        _cancelButton.Click += (_, _) => CancelRequested?.Invoke(this, EventArgs.Empty);

        var actionsPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 8,
            Children =
            {
                _cancelButton,
                _applyButton
            }
        };

        var footerGrid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                new ColumnDefinition { Width = GridLength.Auto }
            },
            Children =
            {
                _showSelectedOnlyCheckBox,
                actionsPanel
            }
        };
        // Leaves the show-selected box in the star column on the left and pushes the buttons into
        // the auto-sized column on the right.
        Grid.SetColumn(actionsPanel, 1);

        // Rows from top to bottom: title, documentation link, filter, rows host (the only star
        // row, so it takes the spare height), status bar, footer.
        var panel = new Grid
        {
            RowSpacing = 12,
            RowDefinitions =
            {
                new RowDefinition { Height = GridLength.Auto },
                new RowDefinition { Height = GridLength.Auto },
                new RowDefinition { Height = GridLength.Auto },
                new RowDefinition { Height = new GridLength(1, GridUnitType.Star) },
                new RowDefinition { Height = GridLength.Auto },
                new RowDefinition { Height = GridLength.Auto }
            },
            Children =
            {
                _titleTextBlock,
                _documentationLinkButton,
                _filterHost,
                CreateRowsHost(),
                _statusBar,
                footerGrid
            }
        };

        Grid.SetRow(_documentationLinkButton, 1);
        Grid.SetRow(_filterHost, 2);
        // The rows host is created inline in the initializer, so it is reached by its child
        // position; the title keeps the default row 0.
        Grid.SetRow((FrameworkElement)panel.Children[3], 3);
        Grid.SetRow(_statusBar, 4);
        Grid.SetRow(footerGrid, 5);

        Content = panel;
        Loaded += ConfigurationEditorDialog_Loaded;
        Unloaded += ConfigurationEditorDialog_Unloaded;
        ActualThemeChanged += ConfigurationEditorDialog_ActualThemeChanged;
        // The language service outlives this control, so the handler is removed again in the
        // Unloaded handler.
        UiLanguageService.Instance.LanguageChanged += UiLanguageService_LanguageChanged;
        // Rows must exist before UpdateStatusText, which reads field values from them, and the
        // rows host border must exist before the theme is applied.
        BuildRows(currentValue);
        ApplyLocalizedTexts();
        ApplyRowsHostTheme();
        UpdateStatusText();
    }

    private void ConfigurationEditorDialog_Loaded(object sender, RoutedEventArgs e)
    {
        // Re-applied on load because texts or the theme may have changed between construction and
        // insertion into the visual tree.
        ApplyLocalizedTexts();
        ApplyRowsHostTheme();
    }

    private void ConfigurationEditorDialog_Unloaded(object sender, RoutedEventArgs e)
    {
        // Removes every handler added in the constructor, including this one and Loaded, so after
        // the first unload the control no longer reacts to loads, language or theme changes.
        UiLanguageService.Instance.LanguageChanged -= UiLanguageService_LanguageChanged;
        ActualThemeChanged -= ConfigurationEditorDialog_ActualThemeChanged;
        Loaded -= ConfigurationEditorDialog_Loaded;
        Unloaded -= ConfigurationEditorDialog_Unloaded;
    }

    private void UiLanguageService_LanguageChanged(object? sender, EventArgs e)
    {
        // Queued on the control's dispatcher so the text updates run on its UI thread.
        DispatcherQueue.TryEnqueue(ApplyLocalizedTexts);
    }

    private void ApplyLocalizedTexts()
    {
        var texts = UiLanguageService.Instance.Texts;
        var localizedDocumentationUrl = UiLanguageService.Instance.GetLocalizedDocumentationUrl(_documentationUrl);

        _titleTextBlock.Text = texts.ConfigurationEditorDialogTitle(_parameterName);
        _documentationLinkButton.Content = texts.ConfigurationEditorDialogDocumentation;
        // A URL that is not absolute leaves the link with no target; the link is hidden only when
        // the localized URL is blank.
        _documentationLinkButton.NavigateUri = Uri.TryCreate(localizedDocumentationUrl, UriKind.Absolute, out var documentationUri)
            ? documentationUri
            : null;
        _documentationLinkButton.Visibility = string.IsNullOrWhiteSpace(localizedDocumentationUrl)
            ? Visibility.Collapsed
            : Visibility.Visible;
        _filterTextBox.PlaceholderText = texts.ConfigurationEditorDialogFilterPlaceholder;
        _showSelectedOnlyCheckBox.Content = texts.ConfigurationEditorDialogShowSelectedOnly;
        _applyButton.Content = texts.ConfigurationEditorDialogApply;
        _cancelButton.Content = texts.Cancel;
    }

    private void ConfigurationEditorDialog_ActualThemeChanged(FrameworkElement sender, object args)
    {
        ApplyRowsHostTheme();
    }

    private void ApplyRowsHostTheme()
    {
        if (_rowsHostBorder is null)
        {
            return;
        }

        // ActualTheme reports Default when no theme has been resolved for the control, so the
        // app-wide theme is used in that case.
        var elementTheme = ActualTheme == ElementTheme.Default
            ? App.GetCurrentElementTheme()
            : ActualTheme;

        // Fixed dark or light grey fills replace the resource brushes used elsewhere so the rows
        // area contrasts with the dialog in either theme.
        _rowsHostBorder.Background = elementTheme == ElementTheme.Dark
            ? new SolidColorBrush(Color.FromArgb(255, 46, 46, 46))
            : new SolidColorBrush(Color.FromArgb(255, 243, 243, 243));
    }

    private FrameworkElement CreateRowsHost()
    {
        // Starts with the light fill; ApplyRowsHostTheme corrects it once the theme is known.
        _rowsHostBorder = new Border
        {
            Padding = new Thickness(6),
            Background = new SolidColorBrush(Color.FromArgb(255, 243, 243, 243)),
            BorderBrush = (Brush)Application.Current.Resources["CardStrokeColorDefaultBrush"],
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Child = _rowsScrollViewer
        };

        return _rowsHostBorder;
    }

    /// <summary>
    /// Clears every row collection first, so the panel, _rows and _flagRows always describe the
    /// same set of rows.
    /// </summary>
    private void BuildRows(string currentValue)
    {
        _rows.Clear();
        _flagRows.Clear();
        _rowsPanel.Children.Clear();

        if (string.Equals(_editor.Kind, "flag-list", StringComparison.Ordinal))
        {
            // Flag mode ignores Fields; rows follow the source's order, and source ids absent from
            // the current value start unchecked.
            foreach (var choice in GetSource(_editor.Source))
            {
                var checkBox = new CheckBox
                {
                    IsChecked = _selectedFlagIds.Contains(choice.Id),
                    VerticalAlignment = VerticalAlignment.Center
                };

                // The decimal id is the row's fallback value and RawChoice is false, so a checked
                // row serialises as that id; a current value of "$10" checks id 16 and comes back
                // as "16".
                var state = new RowState(choice.Id.ToString(), $"{choice.Id}: {choice.Label}", false, string.Empty, null, null, checkBox);
                _rows.Add(state);

                var row = CreateRowLayout($"{choice.Id}: {choice.Label}", checkBox);
                _rowsPanel.Children.Add(row);
                _flagRows.Add((row, $"{choice.Id}: {choice.Label}"));
            }

            ApplyFlagFilter();
            UpdateRowWidths();
            return;
        }

        // Tokens are neither trimmed nor limited, so field i receives token i as written; with
        // "3,5" and three fields the third gets an empty string, and tokens beyond the last field
        // are dropped.
        var tokens = currentValue.Split(',');
        var fields = _editor.Fields ?? [];
        for (var fieldIndex = 0; fieldIndex < fields.Count; fieldIndex++)
        {
            var field = fields[fieldIndex];
            var initialValue = fieldIndex < tokens.Length ? tokens[fieldIndex] : string.Empty;
            FrameworkElement editorElement;
            ComboBox? comboBox = null;
            TextBox? textBox = null;

            if (!string.IsNullOrWhiteSpace(field.Source))
            {
                comboBox = new ComboBox
                {
                    HorizontalAlignment = HorizontalAlignment.Stretch
                };

                // The choice list may carry the current token at its front when it matches no
                // source entry, so the existing value stays selectable.
                foreach (var choice in ResolveChoices(field, initialValue, tokens))
                {
                    comboBox.Items.Add(choice);
                }

                // Selects the entry whose value part (or whole text for raw fields) matches the
                // token; the handler is attached afterwards, so this initial selection does not
                // refresh the status.
                comboBox.SelectedItem = MatchChoice(initialValue, comboBox.Items.Cast<object>().Select(item => item?.ToString() ?? string.Empty), field.RawChoice);
                comboBox.SelectionChanged += (_, _) => UpdateStatusText();
                editorElement = comboBox;
            }
            else
            {
                textBox = new TextBox
                {
                    Text = initialValue
                };
                textBox.TextChanged += (_, _) => UpdateStatusText();
                editorElement = textBox;
            }

            // For combo and text rows the initial token is kept as a fallback for when neither
            // control yields a value.
            var rowState = new RowState(initialValue, field.Label, field.RawChoice, field.Source ?? string.Empty, comboBox, textBox, null);
            _rows.Add(rowState);
            _rowsPanel.Children.Add(CreateRowLayout(field.Label, editorElement));
        }

        // Rows are linked by their exact labels; the index list depends on the chosen parameter id
        // only when both rows are combo boxes.
        var parameterIdRow = _rows.FirstOrDefault(row => row.Label == "ParameterId");
        var parameterIndexRow = _rows.FirstOrDefault(row => row.Label == "ParameterIndex");

        if (parameterIdRow?.ComboBox is not null && parameterIndexRow?.ComboBox is not null)
        {
            // Runs once immediately so the index list matches the initially selected id, not just
            // the first token used by ResolveChoices.
            parameterIdRow.ComboBox.SelectionChanged += (_, _) => RefreshParameterIndexChoices(parameterIdRow, parameterIndexRow);
            RefreshParameterIndexChoices(parameterIdRow, parameterIndexRow);
        }

        UpdateRowWidths();
    }

    private Grid CreateRowLayout(string label, FrameworkElement editorElement)
    {
        var row = new Grid
        {
            Padding = new Thickness(4, 2, 4, 2)
        };
        var isCheckBoxRow = editorElement is CheckBox;

        // These are placeholder widths; UpdateRowWidths replaces both columns with fixed widths
        // once the scroll viewer has been measured.
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = isCheckBoxRow ? new GridLength(1, GridUnitType.Star) : new GridLength(260) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = isCheckBoxRow ? GridLength.Auto : new GridLength(1, GridUnitType.Star) });

        var labelBlock = new TextBlock
        {
            Text = label,
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap
        };

        if (editorElement is CheckBox checkBox)
        {
            checkBox.HorizontalAlignment = HorizontalAlignment.Right;
        }
        else
        {
            editorElement.HorizontalAlignment = HorizontalAlignment.Stretch;
        }

        row.Children.Add(labelBlock);
        row.Children.Add(editorElement);
        // The label is added before the editor, and IsCheckBoxRow and ApplyFlagFilter rely on the
        // editor being child 1.
        Grid.SetColumn(editorElement, 1);
        return row;
    }

    /// <summary>
    /// Returns display strings such as "5 (Label)" for the combo box, taken from the catalog or the
    /// named source.
    /// </summary>
    private IEnumerable<string> ResolveChoices(ConfigurationDialogService.ConfigurationEditorFieldDefinition field, string currentValue, string[] tokens)
    {
        var sourceName = field.Source ?? string.Empty;
        var choices = sourceName switch
        {
            "ParameterNames" => BuildParameterNameChoices(GetParameterIdValue(tokens)),
            _ => GetSource(sourceName).Select(choice => FormatChoice(choice, sourceName))
        };

        var values = choices.ToList();
        // A current value that matches no entry, by full text or by its value part, is inserted at
        // the front so it remains selectable.
        if (!string.IsNullOrWhiteSpace(currentValue) && !values.Contains(currentValue))
        {
            var matched = MatchChoice(currentValue, values, false);
            if (!values.Contains(matched))
            {
                values.Insert(0, currentValue);
            }
        }

        return values;
    }

    /// <summary>
    /// An empty array yields an empty id; a string split always yields at least one token, so
    /// ExtractValue normally receives the first one.
    /// </summary>
    private static string GetParameterIdValue(string[] tokens)
    {
        if (tokens.Length == 0)
        {
            return string.Empty;
        }

        return ExtractValue(tokens[0]);
    }

    private void UpdateRowWidths()
    {
        // Before the first layout pass the width is 0; the SizeChanged handler calls this again
        // once it is known.
        var width = _rowsScrollViewer.ActualWidth;
        if (width <= 0)
        {
            return;
        }

        var rowWidth = Math.Max(0, width - RowHorizontalPadding);

        foreach (var row in _rowsPanel.Children.OfType<Grid>())
        {
            row.Width = rowWidth;
            if (IsCheckBoxRow(row))
            {
                // With a 424-wide viewer, rowWidth is 400 and the label column gets 400 - 52 =
                // 348, never less than 120.
                var labelWidth = Math.Max(MinimumCheckBoxLabelWidth, rowWidth - CheckBoxColumnReservedWidth);
                row.ColumnDefinitions[0].Width = new GridLength(labelWidth);
                row.ColumnDefinitions[1].Width = GridLength.Auto;
                continue;
            }

            // The form editor column is twice the editor's Width, with a floor of 120. It is capped
            // so the label column keeps at least 120 wide. The first column, which holds the
            // label, gets the remainder and the second column gets formEditorWidth.
            var formEditorWidth = Math.Max(MinimumFormEditorWidth, _editor.Width * 2);
            // For rowWidth 400 and an editor Width of 100, the editor column is min(200, max(120,
            // 280)) = 200 and the label column is max(120, 200) = 200.
            formEditorWidth = Math.Min(formEditorWidth, Math.Max(MinimumFormEditorWidth, rowWidth - MinimumFormLabelWidth));
            var formLabelWidth = Math.Max(MinimumFormLabelWidth, rowWidth - formEditorWidth);

            row.ColumnDefinitions[0].Width = new GridLength(formLabelWidth);
            row.ColumnDefinitions[1].Width = new GridLength(formEditorWidth);
        }
    }

    private static bool IsCheckBoxRow(Grid row)
    {
        // Recognises a flag row by its second child being a check box, which matches the layout
        // CreateRowLayout builds.
        return row.ColumnDefinitions.Count == 2
            && row.Children.Count >= 2
            && row.Children[1] is CheckBox;
    }

    private void ApplyFlagFilter()
    {
        if (!string.Equals(_editor.Kind, "flag-list", StringComparison.Ordinal))
        {
            return;
        }

        // The trimmed query is matched case-insensitively as a substring of "id: label", so "12"
        // also matches ids such as 112.
        var query = _filterTextBox.Text?.Trim() ?? string.Empty;
        var showSelectedOnly = _showSelectedOnlyCheckBox.IsChecked == true;

        foreach (var (row, text) in _flagRows)
        {
            var matchesText = string.IsNullOrWhiteSpace(query) || text.Contains(query, StringComparison.OrdinalIgnoreCase);
            bool matchesSelection;
            if (showSelectedOnly)
            {
                // Reads each box's live checked state rather than _selectedFlagIds, so boxes
                // ticked after the dialog opened count as selected.
                matchesSelection = row.Children.Count > 1 && row.Children[1] is CheckBox checkBox && checkBox.IsChecked == true;
            }
            else
            {
                matchesSelection = true;
            }
            // Visibility is recomputed only when the filter text or the show-selected box changes,
            // not when a flag box is toggled.
            row.Visibility = matchesText && matchesSelection ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    private void RefreshParameterIndexChoices(RowState parameterIdRow, RowState parameterIndexRow)
    {
        if (parameterIndexRow.ComboBox is null)
        {
            return;
        }

        // The current selection is read before the list is cleared so it can be matched again
        // against the rebuilt list.
        var currentValue = parameterIndexRow.SelectedValue;
        parameterIndexRow.ComboBox.Items.Clear();

        foreach (var choice in BuildParameterNameChoices(ExtractValue(parameterIdRow.SelectedValue)))
        {
            parameterIndexRow.ComboBox.Items.Add(choice);
        }

        // Matches on the value part before " (", so "3 (Old name)" reselects an entry starting
        // with "3" after the names change.
        parameterIndexRow.ComboBox.SelectedItem = MatchChoice(currentValue, parameterIndexRow.ComboBox.Items.Cast<object>().Select(item => item?.ToString() ?? string.Empty), false);
    }

    private IEnumerable<string> BuildParameterNameChoices(string parameterIdValue)
    {
        return ConfigurationParameterNameCatalog.BuildChoices(parameterIdValue);
    }

    private IReadOnlyList<ConfigurationDialogService.ConfigurationEditorChoice> GetSource(string sourceName)
    {
        if (string.IsNullOrWhiteSpace(sourceName))
        {
            return [];
        }

        // This source is read from the catalog file on each call rather than taken from _sources.
        if (string.Equals(sourceName, "CanConfigTypes", StringComparison.Ordinal))
        {
            return LoadCanConfigChoices();
        }

        // A source name that is blank or unknown yields no choices, which gives an empty combo box
        // or an empty flag list.
        return _sources.TryGetValue(sourceName, out var choices)
            ? choices
            : [];
    }

    private string BuildResult()
    {
        if (string.Equals(_editor.Kind, "flag-list", StringComparison.Ordinal))
        {
            // Flag mode joins only the checked ids, in source order, with no spaces; nothing
            // checked gives an empty string.
            return string.Join(",", _rows
                .Where(row => row.CheckBox?.IsChecked == true)
                .Select(row => row.SerializedValue));
        }

        // Form mode writes one value per field, so empty fields still hold their place between
        // commas.
        return string.Join(",", _rows.Select(row => row.SerializedValue));
    }

    private static string MatchChoice(string currentValue, IEnumerable<string> choices, bool rawChoice)
    {
        // Returns an entry from the given choices when one matches; otherwise returns the trimmed
        // input, which may not be one of the choices.
        var normalized = currentValue.Trim();
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return normalized;
        }

        foreach (var choice in choices)
        {
            // Raw fields must match an entry's whole text, ignoring case.
            if (rawChoice)
            {
                if (string.Equals(choice, normalized, StringComparison.OrdinalIgnoreCase))
                {
                    return choice;
                }

                continue;
            }

            // Other fields compare only the value part, so "5" matches "5 (Speed)".
            if (string.Equals(ExtractValue(choice), normalized, StringComparison.OrdinalIgnoreCase))
            {
                return choice;
            }
        }

        return normalized;
    }

    private static string ExtractValue(string? text)
    {
        var normalized = text?.Trim() ?? string.Empty;
        // "12 (Foo)" yields "12"; text with no " (" separator is returned whole after trimming.
        var separatorIndex = normalized.IndexOf(" (", StringComparison.Ordinal);
        return separatorIndex > 0 ? normalized[..separatorIndex] : normalized;
    }

    private static string FormatChoice(ConfigurationDialogService.ConfigurationEditorChoice choice, string sourceName)
    {
        // Packed CAN ids above 65535 are shown as "$" plus eight hex digits: Pid 1, Index 2 gives
        // 65538, shown as "$00010002 (label)", which TryParseFlexibleInt reads back through the
        // "$" prefix.
        var idText = string.Equals(sourceName, "CanConfigTypes", StringComparison.Ordinal) && choice.Id > ushort.MaxValue
            ? $"${choice.Id:X8}"
            : choice.Id.ToString();

        return $"{idText} ({choice.Label})";
    }

    private static IReadOnlyList<ConfigurationDialogService.ConfigurationEditorChoice> LoadCanConfigChoices()
    {
        // These two entries are present in every result, including when the catalog cannot be
        // found or read.
        var result = new List<ConfigurationDialogService.ConfigurationEditorChoice>
        {
            new(0, "MANUAL"),
            new(1, "AUTO")
        };

        string path;
        try
        {
            // Any failure to resolve the catalog path falls back to the two built-in entries.
            path = CatalogPathProvider.GetCatalogFilePath("can-configs.json");
        }
        catch
        {
            return result;
        }

        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            return result;
        }

        try
        {
            var json = File.ReadAllText(path);
            // A read or parse failure, or a null result, also falls back to the two built-in
            // entries.
            var entries = System.Text.Json.JsonSerializer.Deserialize<List<CanConfigCatalogEntry>>(json, CanConfigJsonOptions);
            if (entries is null)
            {
                return result;
            }

            foreach (var entry in entries)
            {
                // Packs the pid into the upper 16 bits and the index into the lower ones: Pid 0x12
                // with Index 3 gives 0x120003.
                result.Add(new ConfigurationDialogService.ConfigurationEditorChoice((entry.Pid << 16) + entry.Index, entry.Label));
            }
        }
        catch
        {
            return result;
        }

        return result;
    }

    /// <summary>
    /// Shape of one entry in the can-configs.json catalog.
    /// </summary>
    private sealed class CanConfigCatalogEntry
    {
        public int Pid { get; init; }

        public int Index { get; init; }

        public string Label { get; init; } = string.Empty;
    }

    /// <summary>
    /// Holds a row's controls; exactly one of ComboBox, TextBox or CheckBox is set, depending on
    /// the mode and whether the field has a source.
    /// </summary>
    private sealed class RowState(string initialValue, string label, bool rawChoice, string choiceSource, ComboBox? comboBox, TextBox? textBox, CheckBox? checkBox)
    {
        private string _initialValue = initialValue;

        public string Label { get; } = label;
        public bool RawChoice { get; } = rawChoice;
        public string ChoiceSource { get; } = choiceSource;
        public ComboBox? ComboBox { get; } = comboBox;
        public TextBox? TextBox { get; } = textBox;
        public CheckBox? CheckBox { get; } = checkBox;

        /// <summary>
        /// Prefers the combo box's selected string, then the text box's text, then the initial
        /// token, so a combo box with nothing selected writes back its original token.
        /// </summary>
        public string SelectedValue => ComboBox?.SelectedItem as string
            ?? TextBox?.Text
            ?? _initialValue;

        /// <summary>
        /// Raw rows keep their whole trimmed text; others keep only the value before " (", so "7
        /// (Name)" serialises as "7".
        /// </summary>
        public string SerializedValue => RawChoice
            ? SelectedValue.Trim()
            : ExtractValue(SelectedValue);
    }

    private static HashSet<int> ParseFlagIds(string currentValue)
    {
        var result = new HashSet<int>();
        // Empty tokens and tokens that are not numbers are skipped, and duplicates collapse: "1,
        // $A,0x10,foo,1" gives {1, 10, 16}.
        foreach (var token in currentValue.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
        {
            if (TryParseFlexibleInt(token, out var value))
            {
                result.Add(value);
            }
        }

        return result;
    }

    private static bool TryParseFlexibleInt(string token, out int value)
    {
        var normalized = token.Trim();
        // "$" and "0x"/"0X" prefixes select hex parsing of the rest; a prefix with nothing after
        // it fails.
        if (normalized.StartsWith('$'))
        {
            return int.TryParse(normalized[1..], System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out value);
        }

        if (normalized.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
        {
            return int.TryParse(normalized[2..], System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out value);
        }

        // Anything else is parsed as a decimal integer with the invariant culture.
        return int.TryParse(normalized, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out value);
    }

    private bool SupportsStatusBarToggle()
    {
        // Only CanFilter lets the user switch the status layout by tapping the status bar.
        return string.Equals(_editor.Name, "CanFilter", StringComparison.Ordinal);
    }

    private void UpdateStatusText()
    {
        var statusText = BuildStatusText();
        // The bar stays collapsed for every editor without status text, meaning all but CanFilter
        // and CanFilterEx.
        _statusBar.Visibility = string.IsNullOrWhiteSpace(statusText) ? Visibility.Collapsed : Visibility.Visible;
        _statusTextBlock.Text = statusText;
    }

    private string BuildStatusText()
    {
        return _editor.Name switch
        {
            "CanFilter" => BuildCanFilterStatusText(),
            "CanFilterEx" => BuildCanFilterExStatusText(),
            _ => string.Empty
        };
    }

    private string BuildCanFilterStatusText()
    {
        var startBit = GetIntValue("ResultStartBit");
        var resultBits = GetIntValue("ResultBits");
        // The "I: " or "M: " prefix shows which numbering the frame map below it uses.
        return (_showMotorolaLayout ? "M: " : "I: ")
            + PrintFrame(startBit, resultBits, _showMotorolaLayout ? 1 : 0);
    }

    private string BuildCanFilterExStatusText()
    {
        var startBit = GetIntValue("ResultStartBit");
        var resultBits = GetIntValue("ResultBits");
        var mode = GetIntValue("ResultMode2");
        // Bit 1 (value 2) of ResultMode2 selects the Motorola layout, so mode 3 gives "M: " and
        // mode 1 gives "I: ".
        return ((mode & 2) != 0 ? "M: " : "I: ")
            + PrintFrame(startBit, resultBits, (mode & 2) != 0 ? 1 : 0);
    }

    private int GetIntValue(string label)
    {
        var row = _rows.FirstOrDefault(entry => string.Equals(entry.Label, label, StringComparison.Ordinal));
        // A missing row or a value that does not parse counts as 0, so incomplete input still
        // draws a frame map.
        return row != null && TryParseFlexibleInt(ExtractValue(row.SelectedValue), out var value)
            ? value
            : 0;
    }

    /// <summary>
    /// Draws eight space-separated groups, one per byte, with each byte's bit positions shown left
    /// to right; bits in the range appear as '*' and the others as the byte's number, '1' through
    /// '8'.
    /// </summary>
    private static string PrintFrame(int start, int bits, int mode)
    {
        var rows = new List<string>(8);
        for (var byteIndex = 0; byteIndex < 8; byteIndex++)
        {
            var chars = new char[8];
            for (var bit = 0; bit < 8; bit++)
            {
                int bitIndex;
                if (mode > 0)
                {
                    // Motorola numbering runs from 64 at byte 1's first position down to 1 at byte
                    // 8's last; start 63 with 4 bits marks 60 to 63, so byte 1 reads "1****111".
                    bitIndex = 64 - (byteIndex * 8 + bit);
                    chars[bit] = bitIndex <= start && bitIndex > start - bits ? '*' : (char)('1' + byteIndex);
                }
                else
                {
                    // Intel numbering puts bit 7 of each byte at its first position; start 4 with
                    // 8 bits gives "****1111 2222****" for the first two bytes.
                    bitIndex = byteIndex * 8 + (7 - bit);
                    chars[bit] = bitIndex >= start && bitIndex < start + bits ? '*' : (char)('1' + byteIndex);
                }
            }

            rows.Add(new string(chars));
        }

        // Zero bits or a range outside the frame marks nothing and leaves every group as its byte
        // number.
        return string.Join(" ", rows);
    }
}
