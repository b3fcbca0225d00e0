/*
 * Shows one row per device and runs a caller-supplied job over them, keeping each row up to date
 * while the run goes on. Each device becomes a BatchJobItem. CreateRow stores that row's controls
 * in _rows, and UpdateRow later finds them there and refreshes them. Start passes the items, the
 * slider's thread count, the work delegate, UpdateRow and a cancellation token to RunItemsAsync.
 * While a run is going, _cancellationTokenSource is non-null; Start, Cancel and Unloaded all check
 * it. The first start time and the last finish time are kept for the saved report, and Close only
 * raises CloseRequested for the host to act on.
 */
using System.Diagnostics;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using TorveNia.Models;
using TorveNia.Services;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace TorveNia.Views;

/// <summary>
/// Runs one job over several selected devices: each device gets a row with its progress, status and
/// error. Start runs the job, at most the view model's batch thread count at once; Retry runs the
/// failed and unstarted devices again; Cancel stops the run; Save report writes the outcome to a text
/// file. Closing also cancels a run still going.
/// </summary>
public sealed partial class BatchJobPanel : UserControl
{
    /// <summary>
    /// Giving the save picker its own settings identifier lets it remember its last folder apart
    /// from the app's other pickers.
    /// </summary>
    private const string BatchReportPickerSettingsId = "BatchReportPicker";

    private readonly MainWindow _owner;
    private readonly string _title;
    /// <summary>
    /// Called once per device with the run's token and a progress reporter; what the job does is up
    /// to the caller.
    /// </summary>
    private readonly Func<DeviceSummary, CancellationToken, IProgress<double>, Task<BatchJobResult>> _work;
    private readonly IReadOnlyList<BatchJobReportLine> _reportLines;
    private readonly List<BatchJobItem> _items;
    /// <summary>
    /// UpdateRow looks items up here, so every item must have gone through CreateRow first; the
    /// constructor does this for all items.
    /// </summary>
    private readonly Dictionary<BatchJobItem, (ProgressBar Progress, TextBlock Status, TextBlock Message)> _rows = [];
    private readonly Slider _threadsSlider;
    private readonly TextBlock _threadsTextBlock;
    private readonly TextBlock _elapsedTextBlock;
    private readonly TextBlock _summaryTextBlock;
    private readonly Button _saveReportButton;
    private readonly Button _cancelButton;
    private readonly Button _startButton;
    /// <summary>
    /// Ticks only while a run is going, refreshing the elapsed label from _elapsed.
    /// </summary>
    private readonly DispatcherTimer _elapsedTimer = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// Never reset: a retry resumes it, so the time shown adds up over all runs.
    /// </summary>
    private readonly Stopwatch _elapsed = new();
    /// <summary>
    /// Non-null exactly while a run is going. Start refuses to begin another run while it is set,
    /// and Cancel and Unloaded cancel through it.
    /// </summary>
    private CancellationTokenSource? _cancellationTokenSource;
    /// <summary>
    /// Set only on the first run; _finished is overwritten at the end of every run.
    /// </summary>
    private DateTimeOffset? _started;
    private DateTimeOffset? _finished;

    public event EventHandler? CloseRequested;

    public BatchJobPanel(
        MainWindow owner,
        string title,
        IReadOnlyList<DeviceSummary> devices,
        Func<DeviceSummary, CancellationToken, IProgress<double>, Task<BatchJobResult>> work,
        IReadOnlyList<BatchJobReportLine>? reportLines = null)
    {
        UiTextCatalog texts = UiLanguageService.Instance.Texts;

        _owner = owner;
        _title = title;
        _work = work;
        // An absent list becomes empty, so the header loop and the report never see null.
        _reportLines = reportLines ?? [];
        // One item per device, in the given order; with no devices the Start button stays
        // disabled.
        _items = devices.Select(device => new BatchJobItem(device)).ToList();

        StackPanel headerPanel = new() { Spacing = 4 };
        headerPanel.Children.Add(new TextBlock
        {
            FontSize = 24,
            FontWeight = FontWeights.SemiBold,
            Text = title,
            TextWrapping = TextWrapping.Wrap
        });
        // Each report line is shown as "Label: Value" under the title; the same lines also go into
        // the saved report.
        foreach (BatchJobReportLine line in _reportLines)
        {
            headerPanel.Children.Add(new TextBlock
            {
                Text = $"{line.Label}: {line.Value}",
                Opacity = 0.75,
                TextWrapping = TextWrapping.Wrap
            });
        }

        int threads = owner.ViewModel.GetBatchJobThreads();
        _threadsTextBlock = new TextBlock { Text = texts.DallasBatchThreads(threads) };
        // The view model keeps the count between 1 and 15 and remembers it for the next batch.
        _threadsSlider = new Slider
        {
            Minimum = 1,
            Maximum = 15,
            StepFrequency = 1,
            Value = threads,
            Width = 200,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        _threadsSlider.ValueChanged += (_, e) =>
        {
            // The cast truncates, but StepFrequency 1 keeps the slider on whole values anyway.
            owner.ViewModel.RememberBatchJobThreads((int)e.NewValue);
            _threadsTextBlock.Text = texts.DallasBatchThreads((int)e.NewValue);
        };
        _elapsedTextBlock = new TextBlock
        {
            Text = texts.DallasBatchElapsed(TimeSpan.Zero.ToString(@"hh\:mm\:ss")),
            VerticalAlignment = VerticalAlignment.Center
        };
        _elapsedTimer.Tick += (_, _) => ShowElapsed();

        Grid settingsRow = new() { ColumnSpacing = 16 };
        settingsRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        settingsRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        settingsRow.Children.Add(new StackPanel { Children = { _threadsTextBlock, _threadsSlider } });
        Grid.SetColumn(_elapsedTextBlock, 1);
        settingsRow.Children.Add(_elapsedTextBlock);

        StackPanel rowsPanel = new() { Spacing = 10 };
        foreach (BatchJobItem item in _items)
        {
            rowsPanel.Children.Add(CreateRow(item));
        }

        ScrollViewer rowsScrollViewer = new()
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = rowsPanel
        };

        _summaryTextBlock = new TextBlock
        {
            Opacity = 0.75,
            TextWrapping = TextWrapping.Wrap
        };

        // Stays disabled until a run has ended, so a report always has a start time.
        _saveReportButton = new Button { Content = texts.BatchJobSaveReport, IsEnabled = false };
        _saveReportButton.Click += SaveReportButton_Click;
        _cancelButton = new Button { Content = texts.DallasBatchCancel, MinWidth = 96, IsEnabled = false };
        _cancelButton.Click += (_, _) =>
        {
            // Disabled at once so a second click does nothing; the next run turns it back on.
            _cancelButton.IsEnabled = false;
            // This only signals the token; the run ends when RunItemsAsync returns, and the
            // finally block in StartButton_Click then restores the idle state.
            _cancellationTokenSource?.Cancel();
        };
        Button closeButton = new() { Content = texts.DallasBatchClose, MinWidth = 96 };
        closeButton.Click += (_, _) => Close();
        _startButton = new Button
        {
            Content = texts.DallasBatchStart,
            MinWidth = 96,
            IsEnabled = _items.Count > 0
        };
        _startButton.Click += StartButton_Click;

        Grid actionRow = new() { ColumnSpacing = 8 };
        actionRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        actionRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        actionRow.Children.Add(_saveReportButton);
        StackPanel rightActions = new()
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Children = { _cancelButton, closeButton, _startButton }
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
                new RowDefinition { Height = new GridLength(1, GridUnitType.Star) },
                new RowDefinition { Height = GridLength.Auto },
                new RowDefinition { Height = GridLength.Auto }
            }
        };
        rootGrid.Children.Add(headerPanel);
        Grid.SetRow(settingsRow, 1);
        rootGrid.Children.Add(settingsRow);
        Grid.SetRow(rowsScrollViewer, 2);
        rootGrid.Children.Add(rowsScrollViewer);
        Grid.SetRow(_summaryTextBlock, 3);
        rootGrid.Children.Add(_summaryTextBlock);
        Grid.SetRow(actionRow, 4);
        rootGrid.Children.Add(actionRow);

        Content = rootGrid;
        // The panel's KeyDown also receives keys that bubble up from its focused child controls.
        KeyDown += Panel_KeyDown;
        Unloaded += BatchJobPanel_Unloaded;
    }

    private Grid CreateRow(BatchJobItem item)
    {
        Grid row = new() { ColumnSpacing = 12, RowSpacing = 4 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        row.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        row.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        row.Children.Add(new TextBlock
        {
            FontWeight = FontWeights.SemiBold,
            Text = string.IsNullOrWhiteSpace(item.Device.Description)
                ? item.Device.Name
                : $"{item.Device.Name}  {item.Device.Description}",
            TextTrimming = TextTrimming.CharacterEllipsis
        });
        // The status text comes from the item's current state; UpdateRow refreshes it later.
        TextBlock status = new() { Text = GetStatusText(item.Status) };
        Grid.SetColumn(status, 1);
        row.Children.Add(status);
        // Progress is shown on a 0–100 scale; the ProgressBar clamps values outside that range.
        ProgressBar progress = new() { Minimum = 0, Maximum = 100 };
        Grid.SetRow(progress, 1);
        Grid.SetColumnSpan(progress, 2);
        row.Children.Add(progress);
        TextBlock message = new()
        {
            Opacity = 0.75,
            TextWrapping = TextWrapping.Wrap,
            Visibility = Visibility.Collapsed
        };
        Grid.SetRow(message, 2);
        Grid.SetColumnSpan(message, 2);
        row.Children.Add(message);

        // Keeps the row's live controls so UpdateRow can refresh them without walking the visual
        // tree.
        _rows[item] = (progress, status, message);
        return row;
    }

    private void UpdateRow(BatchJobItem item)
    {
        // The indexer throws for an item that never went through CreateRow.
        var (progress, status, message) = _rows[item];
        progress.Value = item.Progress;
        status.Text = GetStatusText(item.Status);
        message.Text = item.Message;
        // An empty message collapses its line, so rows without a message take no extra space.
        message.Visibility = string.IsNullOrEmpty(item.Message) ? Visibility.Collapsed : Visibility.Visible;
    }

    private async void StartButton_Click(object sender, RoutedEventArgs e)
    {
        // A second run cannot begin while one is going, even if the disabled button is bypassed.
        if (_cancellationTokenSource is not null)
        {
            return;
        }

        UiTextCatalog texts = UiLanguageService.Instance.Texts;
        _cancellationTokenSource = new CancellationTokenSource();
        // The report's start is the first run's; a retry moves only its finish.
        _started ??= DateTimeOffset.Now;
        _startButton.IsEnabled = false;
        _saveReportButton.IsEnabled = false;
        // The slider is locked because its value is read only once, when the run begins.
        _threadsSlider.IsEnabled = false;
        _cancelButton.IsEnabled = true;
        _summaryTextBlock.Text = string.Empty;
        // Start resumes the stopwatch rather than restarting it.
        _elapsed.Start();
        _elapsedTimer.Start();
        try
        {
            // The whole item list is passed on every run, including on a retry.
            await RunItemsAsync(_items, (int)_threadsSlider.Value, _work, UpdateRow, _cancellationTokenSource.Token);
        }
        finally
        {
            // Runs whether the run completed, was cancelled or threw, so the panel always goes
            // back to idle.
            _elapsedTimer.Stop();
            _elapsed.Stop();
            // Without this final refresh, the label would show the last tick rather than the exact
            // total.
            ShowElapsed();
            _finished = DateTimeOffset.Now;
            _cancellationTokenSource.Dispose();
            // Null is the idle marker checked at the top of Start and by the ?. calls in Cancel
            // and Unloaded.
            _cancellationTokenSource = null;
            _cancelButton.IsEnabled = false;
            _threadsSlider.IsEnabled = true;
            _saveReportButton.IsEnabled = true;
            // Once every device has succeeded there is nothing left to retry.
            _startButton.Content = texts.DallasBatchRetry;
            // For example, with three devices where two succeeded and one failed, Retry stays
            // enabled.
            _startButton.IsEnabled = _items.Any(item => item.Status != BatchJobItemStatus.Success);
        }
    }

    private async void SaveReportButton_Click(object sender, RoutedEventArgs e)
    {
        // There is nothing to report before a first run; the button is disabled until then anyway.
        if (_started is not DateTimeOffset started)
        {
            return;
        }

        try
        {
            FileSavePicker picker = new()
            {
                SettingsIdentifier = BatchReportPickerSettingsId,
                SuggestedFileName = $"batch-report-{started:yyyyMMdd-HHmmss}",
                DefaultFileExtension = ".txt"
            };
            picker.FileTypeChoices.Add("Text report", [".txt"]);
            // A picker in a desktop WinUI app must be tied to its window handle before it is
            // shown.
            InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(_owner));
            var file = await picker.PickSaveFileAsync();
            // Null when the user dismisses the dialog; nothing is written in that case.
            if (file is null)
            {
                return;
            }

            // The path is remembered before writing, so it is kept even if the write fails.
            _owner.ViewModel.RememberBatchReportFilePath(file.Path);
            // The report covers the first start, the last finish (or null) and the time it was
            // written.
            await File.WriteAllTextAsync(file.Path, BuildReport(_title, _reportLines, _items, started, _finished, DateTimeOffset.Now));
            _summaryTextBlock.Text = $"{UiLanguageService.Instance.Texts.BatchJobReportSaved}: {file.Path}";
        }
        catch (Exception ex)
        {
            // Any failure from the picker or the write is shown here, so it does not escape this
            // async void handler.
            _summaryTextBlock.Text = ex.Message;
        }
    }

    private void ShowElapsed()
    {
        // The "hh" specifier shows only the hours part, so a run longer than a day drops the whole
        // days.
        _elapsedTextBlock.Text = UiLanguageService.Instance.Texts.DallasBatchElapsed(_elapsed.Elapsed.ToString(@"hh\:mm\:ss"));
    }

    /// <summary>
    /// The panel never removes itself; the host must handle CloseRequested.
    /// </summary>
    private void Close() => CloseRequested?.Invoke(this, EventArgs.Empty);

    private void BatchJobPanel_Unloaded(object sender, RoutedEventArgs e)
    {
        // The window can also remove the panel itself (Escape there), so the run stops on unload.
        _cancellationTokenSource?.Cancel();
        // The timer is stopped so it no longer updates a panel that has left the tree.
        _elapsedTimer.Stop();
    }

    private void Panel_KeyDown(object sender, KeyRoutedEventArgs e)
    {
        if (e.Key == Windows.System.VirtualKey.Escape)
        {
            // Handled, so the host window does not act on the same Escape again.
            e.Handled = true;
            Close();
        }
    }
}
