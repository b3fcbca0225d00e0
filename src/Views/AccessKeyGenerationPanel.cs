/*
 * Builds the whole panel in code: a warning, an IMEI box, the TachoReader tick box, Generate with
 * its progress ring, the key box, a status line and Cancel/Apply buttons in a scrollable stack.
 * Generate calls the supplied delegate with the trimmed IMEI and puts the returned key into the
 * key box. While that request runs, the cancellation token source is set, and UpdateButtons uses
 * it to keep Generate and Apply disabled. Cancel and Escape cancel any running request and raise
 * CancelRequested, and Apply raises ApplyRequested. The host closes the panel and reads
 * ResultText.
 */
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using TorveNia.Services;

namespace TorveNia.Views;

/// <summary>
/// Edits the AccessKey parameter, or has the vendor's service generate it for the device's IMEI.
/// Generating may be charged, so the panel warns, and Generate stays disabled until the function
/// the key is for (TachoReader) is ticked. Apply hands back the key box's text.
/// </summary>
public sealed class AccessKeyGenerationPanel : UserControl
{
    /// <summary>
    /// Takes the trimmed IMEI and a token and returns the key text; any exception it throws becomes
    /// the status line.
    /// </summary>
    private readonly Func<string, CancellationToken, Task<string>> _generateAsync;
    private readonly TextBox _imeiTextBox;
    private readonly CheckBox _tachoReaderCheckBox;
    private readonly Button _generateButton;
    private readonly ProgressRing _generateProgressRing;
    private readonly TextBox _keyTextBox;
    private readonly TextBlock _statusTextBlock;
    private readonly Button _applyButton;
    /// <summary>
    /// Not null exactly while a Generate request runs; it acts as the busy flag and is how Cancel
    /// stops the request.
    /// </summary>
    private CancellationTokenSource? _generateCancellationTokenSource;

    /// <summary>
    /// The panel never closes itself; the host decides what these events do.
    /// </summary>
    public event EventHandler? ApplyRequested;
    public event EventHandler? CancelRequested;

    /// <summary>
    /// Trimmed, so leading or trailing spaces typed around a key are not applied.
    /// </summary>
    public string ResultText => _keyTextBox.Text.Trim();

    /// <summary>
    /// currentValue fills the key box and suggestedImei fills the IMEI box; the user can edit both
    /// before generating.
    /// </summary>
    public AccessKeyGenerationPanel(
        string currentValue,
        string suggestedImei,
        Func<string, CancellationToken, Task<string>> generateAsync)
    {
        UiTextCatalog texts = UiLanguageService.Instance.Texts;

        _generateAsync = generateAsync;

        TextBlock titleTextBlock = new()
        {
            FontSize = 24,
            FontWeight = FontWeights.SemiBold,
            Text = texts.AccessKeyGeneratorDialogTitle,
            TextWrapping = TextWrapping.Wrap
        };

        InfoBar warningInfoBar = new()
        {
            IsOpen = true,
            IsClosable = false,
            Severity = InfoBarSeverity.Warning,
            Message = texts.AccessKeyGeneratorWarningMessage
        };

        _imeiTextBox = new TextBox
        {
            Header = texts.FlyoutImei,
            Text = suggestedImei
        };

        _tachoReaderCheckBox = new CheckBox { Content = texts.AccessKeyGeneratorTachoReaderOption };
        // Both handlers are needed because Generate must follow every change of the tick.
        _tachoReaderCheckBox.Checked += (_, _) => UpdateButtons();
        _tachoReaderCheckBox.Unchecked += (_, _) => UpdateButtons();

        _generateProgressRing = new ProgressRing
        {
            Width = 12,
            Height = 12,
            IsActive = false,
            Visibility = Visibility.Collapsed
        };
        // Starts disabled because the box starts unticked, the same state UpdateButtons would
        // give.
        _generateButton = new Button
        {
            IsEnabled = false,
            Content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                Children =
                {
                    new TextBlock { Text = texts.AccessKeyGeneratorGenerateButton },
                    _generateProgressRing
                }
            }
        };
        _generateButton.Click += GenerateButton_Click;

        _keyTextBox = new TextBox
        {
            Header = texts.AccessKeyGeneratorKeyLabel,
            Text = currentValue
        };

        _statusTextBlock = new TextBlock
        {
            Opacity = 0.75,
            TextWrapping = TextWrapping.Wrap
        };

        Button cancelButton = new() { Content = texts.Cancel, MinWidth = 96 };
        cancelButton.Click += (_, _) => Cancel();
        _applyButton = new Button { Content = texts.ConfigurationEditorDialogApply, MinWidth = 96 };
        _applyButton.Click += (_, _) => ApplyRequested?.Invoke(this, EventArgs.Empty);

        StackPanel rootPanel = new()
        {
            Spacing = 12,
            Children =
            {
                titleTextBlock,
                warningInfoBar,
                _imeiTextBox,
                new TextBlock { Text = texts.AccessKeyGeneratorFunctionsLabel, TextWrapping = TextWrapping.Wrap },
                _tachoReaderCheckBox,
                _generateButton,
                _keyTextBox,
                _statusTextBlock,
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Spacing = 8,
                    Children = { cancelButton, _applyButton }
                }
            }
        };

        Content = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = rootPanel
        };
        // Key events bubble from the focused child controls, so one handler on the panel catches
        // Escape anywhere inside it.
        KeyDown += Panel_KeyDown;
    }

    private async void GenerateButton_Click(object sender, RoutedEventArgs e)
    {
        // Set before UpdateButtons so that call already sees the request as running and disables
        // both buttons.
        _generateCancellationTokenSource = new CancellationTokenSource();
        _generateProgressRing.Visibility = Visibility.Visible;
        _generateProgressRing.IsActive = true;
        _statusTextBlock.Text = string.Empty;
        UpdateButtons();
        try
        {
            // A successful result replaces whatever was in the key box, including the current
            // value.
            _keyTextBox.Text = await _generateAsync(_imeiTextBox.Text.Trim(), _generateCancellationTokenSource.Token);
            _statusTextBlock.Text = UiLanguageService.Instance.Texts.AccessKeyGeneratorSuccess;
        }
        catch (Exception ex)
        {
            // Missing credentials or identifiers and a refused request all arrive as the message.
            _statusTextBlock.Text = ex.Message;
        }
        finally
        {
            // Runs after success, failure or cancellation alike, so the panel always returns to
            // the idle state and the buttons are enabled again.
            _generateCancellationTokenSource.Dispose();
            _generateCancellationTokenSource = null;
            _generateProgressRing.IsActive = false;
            _generateProgressRing.Visibility = Visibility.Collapsed;
            UpdateButtons();
        }
    }

    /// <summary>
    /// Generate needs the ticked function and no request running; Apply waits for the request too,
    /// so the key it returns is not lost.
    /// </summary>
    private void UpdateButtons()
    {
        bool isGenerating = _generateCancellationTokenSource is not null;
        // IsChecked is a nullable bool, so comparing with true counts an indeterminate state as
        // unticked.
        _generateButton.IsEnabled = !isGenerating && _tachoReaderCheckBox.IsChecked == true;
        _applyButton.IsEnabled = !isGenerating;
    }

    private void Cancel()
    {
        // With no request running this does nothing; the host is told of the cancel in either
        // case.
        _generateCancellationTokenSource?.Cancel();
        CancelRequested?.Invoke(this, EventArgs.Empty);
    }

    private void Panel_KeyDown(object sender, KeyRoutedEventArgs e)
    {
        if (e.Key == Windows.System.VirtualKey.Escape)
        {
            // Handled, so the host window does not act on the same Escape again.
            e.Handled = true;
            Cancel();
        }
    }
}
