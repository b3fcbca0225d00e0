/*
 * Builds the window around a new MainViewModel, sets its size, title bar and icon, and creates two
 * dispatcher timers before it subscribes to the view model and to language changes. Once the root
 * grid loads, the start runs in a fixed order. The view model initializes, the device tree is
 * built, the device signature is stored, and only then does the serial-port watcher start. The
 * release notes, a catalog update offer and an application update offer then follow one dialog at
 * a time. The Win32 declarations hook the window's message handling through a subclass so that it
 * can answer size-limit queries.
 */
using System.Runtime.InteropServices;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using TorveNia.Models;
using TorveNia.Services;
using TorveNia.ViewModels;
using TorveNia.Views;

namespace TorveNia;

/// <summary>
/// The window's own part: its view model and state, the start (startup reads, release notes,
/// update offers), and the Win32 calls that keep a minimum window size.
/// </summary>
public sealed partial class MainWindow
{
    private const string BaseWindowTitle = "MelmetraManager";
    private const double DefaultConfigurationOverlayWidth = 520;
    private const double RepositoryConfigurationOverlayWidth = 640;
    private const double BatchJobOverlayWidth = 720;
    private const double DefaultBottomLogHeight = 220;
    private const double MinimumBottomLogHeight = 120;
    private const double MaximumDeviceExplorerWidth = 560;
    private const double MinimumApplicationContentWidth = 480;
    private const int DefaultWindowWidth = 1280;
    private const int MinWindowWidth = 960;
    /// <summary>
    /// 96 DPI is 100% scaling, and Win32 sizes are in physical pixels, so at 144 DPI a logical
    /// width of 960 is 1440 physical pixels.
    /// </summary>
    private const uint DpiDefault = 96;
    /// <summary>
    /// The Win32 WM_GETMINMAXINFO message, in which Windows asks a window for its size limits.
    /// </summary>
    private const uint WmGetMinMaxInfo = 0x0024;

    private readonly DispatcherQueueTimer _deviceFilterDebounceTimer;
    private readonly DispatcherQueueTimer _serialPortWatcherTimer;
    private readonly SUBCLASSPROC _windowSubclassProc;

    private TaskCompletionSource<bool>? _operationBannerCloseTaskSource;
    private CancellationTokenSource? _operationBannerCancellationTokenSource;
    private bool _operationBannerIsRunning;
    private bool _operationBannerCancellationRequested;
    private bool _operationBannerFailureDisplayed;
    private DateTimeOffset _operationBannerStartedAt;
    private TimeSpan _operationBannerSimulatedDuration;
    private int _operationBannerSessionId;
    private DispatcherQueueTimer? _operationBannerTimer;

    private bool _isBottomLogUiUnlocked;
    private bool _isRebuildingDeviceTree;
    private bool _isDeviceTreeMultiSelectEnabled;
    private bool _isUpdatingBatchModeToggle;
    private bool _isSerialPortRefreshRunning;
    private string? _lastLocalDeviceSignature;

    private ConfigurationEditorDialog? _activeConfigurationEditor;
    private ConfigurationAddDialog? _activeConfigurationAddDialog;
    private RepositoryConfigurationPanel? _activeRepositoryConfigurationPanel;
    private ConfigurationHistoryPanel? _activeConfigurationHistoryPanel;
    private ExtensionFirmwareUpgradePanel? _activeExtensionFirmwareUpgradePanel;
    private BatchJobPanel? _activeBatchJobPanel;
    private AccessKeyGenerationPanel? _activeAccessKeyGenerationPanel;

    private TaskCompletionSource<string?>? _configurationEditorTaskSource;
    private TaskCompletionSource<string?>? _accessKeyGenerationTaskSource;
    private TaskCompletionSource<string?>? _repositoryConfigurationTaskSource;
    private TaskCompletionSource<bool>? _configurationAddTaskSource;
    private TaskCompletionSource<bool>? _batchJobTaskSource;
    private TaskCompletionSource<ConfigurationHistoryEntry?>? _configurationHistoryTaskSource;
    private TaskCompletionSource<(AdvancedOperationDefinition Operation, string EntryName)?>? _extensionFirmwareUpgradeTaskSource;

    public MainWindow()
    {
        ViewModel = new MainViewModel();
        InitializeComponent();
        Title = BaseWindowTitle;

        // Held in a field so the native side can call it for the window's whole life.
        _windowSubclassProc = WindowSubclassProc;
        SetInitialWindowBounds();
        ApplyCustomTitleBarButtonColors();
        ApplyWindowIcon();
        LoadHeaderLogo();
        ApplyMinimumWindowSize();

        // IsRepeating is false, so each Start gives a single tick 300 ms later.
        _deviceFilterDebounceTimer = DispatcherQueue.CreateTimer();
        _deviceFilterDebounceTimer.Interval = TimeSpan.FromMilliseconds(300);
        _deviceFilterDebounceTimer.IsRepeating = false;
        _deviceFilterDebounceTimer.Tick += DeviceFilterDebounceTimer_Tick;
        // This timer repeats every 2 seconds because IsRepeating keeps its default of true, and it
        // is started only in RootGrid_Loaded.
        _serialPortWatcherTimer = DispatcherQueue.CreateTimer();
        _serialPortWatcherTimer.Interval = TimeSpan.FromSeconds(2);
        _serialPortWatcherTimer.Tick += SerialPortWatcherTimer_Tick;

        ViewModel.PropertyChanged += ViewModel_PropertyChanged;
        // x:Bind reads Ui once, so the window's texts follow a language switch through Bindings.Update.
        UiLanguageService.Instance.LanguageChanged += (_, _) => DispatcherQueue.TryEnqueue(Bindings.Update);
        UpdateBottomLogUiAvailability();
        RootGrid.Loaded += RootGrid_Loaded;
    }

    public MainViewModel ViewModel { get; }

    public UiTextCatalog Ui => UiLanguageService.Instance.Texts;

    /// <summary>
    /// There are two tree views, one for single and one for multiple selection; the flag picks
    /// which one is current, and the other is the inactive one.
    /// </summary>
    private TreeView CurrentDeviceTreeView => _isDeviceTreeMultiSelectEnabled ? DeviceTreeViewMulti : DeviceTreeViewSingle;

    private TreeView InactiveDeviceTreeView => _isDeviceTreeMultiSelectEnabled ? DeviceTreeViewSingle : DeviceTreeViewMulti;

    /// <summary>
    /// Restores the settings and reads the devices, then shows what is new in this version once,
    /// and offers the catalog and application updates the checks find.
    /// </summary>
    private async void RootGrid_Loaded(object sender, RoutedEventArgs e)
    {
        // Loaded can fire again when the grid re-enters the visual tree, so removing the handler
        // first makes the start sequence run only once.
        RootGrid.Loaded -= RootGrid_Loaded;
        await ViewModel.InitializeAsync();
        // The tree is built after InitializeAsync so that it shows the devices and settings that
        // were restored.
        BuildDeviceTree();
        // The signature is stored before the watcher timer starts, so _lastLocalDeviceSignature
        // already holds the start-time value when the first tick comes.
        _lastLocalDeviceSignature = await GetLocalDeviceSignatureAsync();
        _serialPortWatcherTimer.Start();

        var releaseNotes = await ViewModel.GetCurrentApplicationReleaseNotesAsync();
        if (releaseNotes is { } notes)
        {
            // Each note item becomes a bulleted line, and a null primary text makes this an
            // information dialog with only a Close button.
            await ShowDialogAsync(Ui.WhatsNewDialogTitleWithVersion(notes.Version), string.Join(Environment.NewLine, notes.Items.Select(item => $"• {item}")), null);
            // The version is marked as seen only after the dialog is closed.
            await ViewModel.MarkCurrentApplicationVersionAsSeenAsync();
        }

        // The checks run one after another because only one ContentDialog can be open at a time.
        // The && keeps the offer hidden when no update is available, and a missing version shows
        // as "-".
        var catalogUpdate = await ViewModel.CheckForCatalogUpdateAsync(CancellationToken.None);
        if (catalogUpdate.UpdateAvailable &&
            await ShowDialogAsync(Ui.CatalogUpdateDialogTitle, Ui.CatalogUpdateDialogMessageWithVersion(catalogUpdate.AvailableVersion ?? "-"), Ui.SettingsCatalogUpdate))
        {
            await ViewModel.InstallCatalogUpdateAsync();
        }

        var applicationUpdate = await ViewModel.CheckForApplicationUpdateAsync(CancellationToken.None);
        if (applicationUpdate.UpdateAvailable &&
            await ShowDialogAsync(Ui.ApplicationUpdateDialogTitle, Ui.ApplicationUpdateDialogMessageWithVersion(applicationUpdate.AvailableVersion ?? "-"), Ui.SettingsApplicationDownloadUpdate))
        {
            await ViewModel.OpenApplicationUpdateDownloadAsync();
        }
    }

    /// <summary>
    /// True when the user chose the primary button; with none, the dialog only informs.
    /// </summary>
    private async Task<bool> ShowDialogAsync(string title, string message, string? primaryButtonText)
    {
        // An empty PrimaryButtonText hides the primary button, so with no primary text only Close
        // remains and is the default. Otherwise Cancel closes the dialog and the primary button is
        // the default. XamlRoot is needed for a dialog created in code to show in this window.
        var dialog = new ContentDialog
        {
            Title = title,
            Content = new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap },
            PrimaryButtonText = primaryButtonText ?? string.Empty,
            CloseButtonText = primaryButtonText is null ? Ui.Close : Ui.Cancel,
            DefaultButton = primaryButtonText is null ? ContentDialogButton.Close : ContentDialogButton.Primary,
            XamlRoot = RootGrid.XamlRoot
        };
        // The theme is set before ShowAsync so that the dialog opens in the window's Light or
        // Dark.
        App.ApplyCurrentTheme(dialog);
        // Any result other than Primary counts as false, including the close button and Escape.
        return await dialog.ShowAsync() == ContentDialogResult.Primary;
    }

    private async void RefreshButton_Click(object sender, RoutedEventArgs e)
    {
        await ViewModel.RefreshWorkspaceAsync();
        // The tree is rebuilt after a refresh, as it is after loading settings below; saving
        // leaves the tree as it is.
        BuildDeviceTree();
    }

    private async void SaveSettingsButton_Click(object sender, RoutedEventArgs e)
    {
        await SettingsTabView.SaveSettingsAsync();
    }

    private async void LoadSettingsButton_Click(object sender, RoutedEventArgs e)
    {
        await SettingsTabView.LoadSettingsAsync();
        BuildDeviceTree();
    }

    private void ApplicationTabView_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Only the Advanced tab selects the advanced workspace, and it is matched by reference, so
        // every other tab gives Standard.
        ViewModel.ViewMode = ReferenceEquals(ApplicationTabView.SelectedItem, AdvancedTabItem)
            ? MainViewModel.DetailViewMode.AdvancedWorkspace
            : MainViewModel.DetailViewMode.Standard;
    }

    /// <summary>
    /// This is the native signature of a subclass procedure; DefSubclassProc passes a message on to
    /// the window's next handler.
    /// </summary>
    private delegate IntPtr SUBCLASSPROC(IntPtr hWnd, uint uMsg, UIntPtr wParam, IntPtr lParam, UIntPtr uIdSubclass, UIntPtr dwRefData);

    [DllImport("comctl32.dll")]
    private static extern bool SetWindowSubclass(IntPtr hWnd, SUBCLASSPROC pfnSubclass, UIntPtr uIdSubclass, UIntPtr dwRefData);

    [DllImport("comctl32.dll")]
    private static extern IntPtr DefSubclassProc(IntPtr hWnd, uint uMsg, UIntPtr wParam, IntPtr lParam);

    [DllImport("user32.dll")]
    private static extern uint GetDpiForWindow(IntPtr hWnd);

    /// <summary>
    /// Sequential layout keeps the fields in Win32 order, so the struct matches the MINMAXINFO that
    /// lParam points to.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct POINT
    {
        public int x;
        public int y;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MINMAXINFO
    {
        public POINT ptReserved;
        public POINT ptMaxSize;
        public POINT ptMaxPosition;
        public POINT ptMinTrackSize;
        public POINT ptMaxTrackSize;
    }
}
