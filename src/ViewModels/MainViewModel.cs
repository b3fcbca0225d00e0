/*
 * Main view model for a WinUI window. It holds the selected device and its configuration, firmware
 * and parameter lists, the connection settings, the logging toggles, and the catalog and
 * application update state. Each setter uses SetProperty and, only when the value really changes,
 * raises change notifications for the computed properties that depend on it, such as the Can*
 * availability flags, tooltips and menu texts. The constructor connects the workspace service's
 * logging callbacks to this object, fills the option lists from that service, and picks the first
 * advanced operation. Changes to selection, busy state, write mode or server credentials rerun the
 * configuration warning check.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using System.Threading;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Imaging;
using TorveNia.Models;
using TorveNia.Services;

namespace TorveNia.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    private const int MaxDebugLogLines = 1000;
    private DeviceSummary? _selectedDevice;
    private ConfigurationEntryViewModel? _selectedConfiguration;
    private FirmwareEntryViewModel? _selectedFirmware;
    private ParameterEntryViewModel? _selectedParameter;
    private double _progress;
    private bool _debugEnabled;
    private bool _enableApplicationLogOnStartup;
    private bool _deviceDebugEnabled;
    private AdvancedOperationDefinition? _selectedAdvancedOperation;
    private string? _currentSettingsFilePath;
    private string? _lastSettingsDialogPath;
    private string? _lastConfigurationFilePath;
    private string? _lastDallasFilePath;
    private string? _lastLocalFirmwareFilePath;
    private string? _lastApplicationLogFilePath;
    private string? _lastDeviceDebugFilePath;
    private string? _lastBatchReportFilePath;
    private string? _lastSelectedAdvancedOperationName;
    private bool _isBusy;
    private bool _isWorkspaceRefreshing;
    private bool _lastBusyOperationTimedOut;
    private string? _lastBusyFailureMessage;
    private string? _lastFirmwareSnapshotDeviceKey;
    /// <summary>
    /// Field initializers run before the constructor body, so this service already exists when the
    /// constructor calls ConfigureLogging and reads its option lists.
    /// </summary>
    private readonly MelmetraManagerService _workspaceService = new();
    private int _selectedDeviceSelectionCount;
    private int _selectedRemoteDeviceSelectionCount;
    private bool _isDeviceTreeMultiSelectMode;
    private int _deviceTreeRevision;
    private int _firmwareEntriesRevision;
    private int _parameterEntriesRevision;
    private BitmapImage? _selectedDeviceFamilyImageSource;
    private bool _canPersistAdvancedSelection;
    private int _debugFlushScheduled;
    private int _deviceDebugFlushScheduled;
    /// <summary>
    /// Assigned once, in the constructor, after AdvancedOperations is filled. It is readonly, so it
    /// is never replaced after that.
    /// </summary>
    private readonly IReadOnlyList<AdvancedOperationDefinition> _extensionFirmwareOperations;
    private string? _currentCatalogVersion;
    private string? _availableCatalogVersion;
    private string? _availableCatalogGeneratedAtUtc;
    private CatalogVersionAvailabilityState _catalogVersionAvailabilityState;
    private bool _isCatalogVersionCheckRunning;
    private bool _isCatalogUpdateRunning;
    private bool _isCatalogUpdateAvailable;
    private bool _hasInstalledCatalogPackage;
    /// <summary>
    /// Assigning the field here does not run the SelectedLanguage setter, so the constructor has to
    /// pass this starting value to the language service itself.
    /// </summary>
    private string _selectedLanguage = "EN";
    private string _selectedSourceMode = "Repository";
    private string _selectedDeviceFamily = "Melmetra-5N/6";
    private string _selectedBaudRate = "230400";
    private string _selectedUdpMode = "TCP";
    private string _selectedConfigurationWriteMode = "Merge";
    private string _selectedConfigurationImportMode = "Replace";
    private string _configurationSourceKind = string.Empty;
    private string _configurationSourceIdentifier = string.Empty;
    private string _configurationSourceName = string.Empty;
    private string _configurationMetadataDescription = string.Empty;
    private string _selectedAppTheme = "System";
    /// <summary>
    /// These two texts are read from the language service when the field is initialized, before the
    /// constructor calls SetLanguage. They therefore use whatever language the service held at that
    /// moment, which need not be the "EN" default above.
    /// </summary>
    private string _statusText = UiLanguageService.Instance.Texts.Ready;
    private string _connectionSummary = UiLanguageService.Instance.Texts.Disconnected;
    private bool _logLevel2Enabled = true;
    private string _advancedLog = string.Empty;
    private string _serverAddress = "192.168.10.10";
    private string _serverPort = "6000";
    private string _serverConnectionType = "PlainText";
    /// <summary>
    /// The case-insensitive comparer makes keys that differ only in letter case, such as "Host" and
    /// "host", refer to one entry.
    /// </summary>
    private Dictionary<string, string> _trustedServerThumbprints = new(StringComparer.OrdinalIgnoreCase);
    private string _serverUser = "service";
    private string _serverPassword = "service";
    private string _repositoryAddress = "repo.melmetra.local";
    private string _repositoryPort = "8080";
    private string _repositoryUser = "operator";
    private string _repositoryPassword = "operator";
    private string _preferredLocalDevice = "Melmetra-5N/6";
    private string? _lastSeenApplicationVersion;
    private string? _availableApplicationVersion;
    private string? _availableApplicationDownloadUrl;
    private ApplicationVersionAvailabilityState _applicationVersionAvailabilityState;
    private bool _isApplicationVersionCheckRunning;
    private bool _isApplicationUpdateAvailable;
    private int _batchJobThreads = 8;
    /// <summary>
    /// This also compares keys case-insensitively, unlike the ordinal set below. In that set "Key"
    /// and "key" count as two different exclusions.
    /// </summary>
    private Dictionary<string, string> _lastFirmwareSnapshot = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _excludedConfigurationWriteKeys = new(StringComparer.Ordinal);
    private CancellationTokenSource? _configurationWarningsRefreshCts;
    private int _configurationWarningsRefreshVersion;
    private int _lastAddedConfigurationOrder = -1;
    private string _debugLogText = string.Empty;
    private string _deviceDebugText = string.Empty;
    private readonly StringBuilder _debugLogBuffer = new();
    private readonly StringBuilder _deviceDebugLogBuffer = new();
    private readonly Queue<string> _debugLogLines = new();
    private readonly Queue<string> _deviceDebugLogLines = new();
    private readonly ConcurrentQueue<string> _pendingDebugLines = new();
    private readonly ConcurrentQueue<string> _pendingDeviceDebugLines = new();
    /// <summary>
    /// Both semaphores start with one free slot and allow at most one. While one caller holds a
    /// semaphore, another caller that waits on it is blocked until it is released.
    /// </summary>
    private readonly SemaphoreSlim _catalogUpdateLock = new(1, 1);
    private readonly SemaphoreSlim _applicationUpdateLock = new(1, 1);
    /// <summary>
    /// The ordinal comparer makes this cache case-sensitive. The concurrent type allows reads and
    /// writes from more than one thread.
    /// </summary>
    private readonly ConcurrentDictionary<string, bool> _dataAccessValidationCache = new(StringComparer.Ordinal);

    /// <summary>
    /// These collections are get-only, so bindings always see the same instances. Callers change
    /// their contents and never replace them.
    /// </summary>
    public ObservableCollection<DeviceTreeItem> DeviceTree { get; } = new();
    public ObservableCollection<ConfigurationEntryViewModel> ConfigurationEntries { get; } = new();
    public ObservableCollection<ConfigurationWarningViewModel> ConfigurationWarnings { get; } = new();
    public ObservableCollection<FirmwareEntryViewModel> FirmwareEntries { get; } = new();
    public ObservableCollection<ParameterEntryViewModel> ParameterEntries { get; } = new();

    public MainViewModel()
    {
        UiLanguageService.Instance.SetLanguage(_selectedLanguage);
        // The middle delegate is evaluated on each call, so later changes to DebugEnabled or
        // LogLevel2Enabled take effect without calling ConfigureLogging again. It returns true
        // only while both flags are on.
        _workspaceService.ConfigureLogging(EnqueueApplicationLog, () => DebugEnabled && LogLevel2Enabled, EnqueueDeviceDebug);

        // Each option list is copied into its own observable collection, so later edits to these
        // collections do not change the service's sequences.
        SourceModes = new ObservableCollection<string>(_workspaceService.SourceModes);
        DeviceFamilies = new ObservableCollection<string>(_workspaceService.DeviceFamilies);
        BaudRates = new ObservableCollection<string>(_workspaceService.BaudRates);
        UdpModes = new ObservableCollection<string>(_workspaceService.UdpModes);
        // Each of the two mode lists puts its default first: "Merge" for writing and "Replace" for
        // importing, matching the field defaults.
        ConfigurationWriteModes = new ObservableCollection<string> { "Merge", "Replace" };
        ConfigurationImportModes = new ObservableCollection<string> { "Replace", "Merge" };
        AppThemes = new ObservableCollection<string> { "System", "Light", "Dark" };
        // AdvancedOperations must be filled before the next assignment reads it. When the list is
        // empty, FirstOrDefault returns null. The field is already null, so SetProperty reports no
        // change and nothing is raised or remembered.
        AdvancedOperations = new ObservableCollection<AdvancedOperationDefinition>(LoadAdvancedOperations());
        _extensionFirmwareOperations = CreateExtensionFirmwareOperations();
        SelectedAdvancedOperation = AdvancedOperations.FirstOrDefault();
        RefreshInstalledCatalogVersionState();
        // This handler is attached after construction work is done, so it reacts only to later
        // adds, removes and clears. It recomputes the four properties derived from the warning
        // count or contents.
        ConfigurationWarnings.CollectionChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(HasConfigurationWarnings));
            OnPropertyChanged(nameof(ConfigurationWarningsVisibility));
            OnPropertyChanged(nameof(ConfigurationWarningsHeaderText));
            OnPropertyChanged(nameof(ConfigurationWarningsBadgeText));
        };
    }

    public ObservableCollection<string> SourceModes { get; }

    public ObservableCollection<string> DeviceFamilies { get; }

    public ObservableCollection<string> BaudRates { get; }

    public ObservableCollection<string> UdpModes { get; }

    public ObservableCollection<string> ConfigurationWriteModes { get; }

    public ObservableCollection<string> ConfigurationImportModes { get; }

    public ObservableCollection<string> AppThemes { get; }

    public ObservableCollection<AdvancedOperationDefinition> AdvancedOperations { get; }

    /// <summary>
    /// Returns the same collection instance, exposed as a read-only list, so it always matches
    /// AdvancedOperations.
    /// </summary>
    public IReadOnlyList<AdvancedOperationDefinition> AdvancedVisibleOperations => AdvancedOperations;

    public string SelectedSourceMode
    {
        get => _selectedSourceMode;
        set
        {
            if (SetProperty(ref _selectedSourceMode, value))
            {
                OnPropertyChanged(nameof(SelectedSourceModeDisplayText));
            }
        }
    }

    public string SelectedLanguage
    {
        get => _selectedLanguage;
        set
        {
            // Order matters. The service switches language first so that
            // RefreshLocalizedTextProperties reads the new texts. The save is then started without
            // being awaited, so its result and any exception are not observed here.
            if (SetProperty(ref _selectedLanguage, value))
            {
                UiLanguageService.Instance.SetLanguage(value);
                RefreshLocalizedTextProperties();
                _ = SaveAppStateAsync();
            }
        }
    }

    public string SelectedDeviceFamily
    {
        get => _selectedDeviceFamily;
        // No dependent property is recomputed when the family changes.
        set => SetProperty(ref _selectedDeviceFamily, value);
    }

    public string SelectedBaudRate
    {
        get => _selectedBaudRate;
        set
        {
            if (SetProperty(ref _selectedBaudRate, value))
            {
                // A new baud rate is passed to the local debug session right away, but only when
                // the value actually differs.
                RefreshLocalDebugSession();
            }
        }
    }

    public string SelectedUdpMode
    {
        get => _selectedUdpMode;
        set
        {
            if (SetProperty(ref _selectedUdpMode, value))
            {
                OnPropertyChanged(nameof(ConfigurationModeButtonText));
                OnPropertyChanged(nameof(UdpModeTcpMenuText));
                OnPropertyChanged(nameof(UdpModeUdpMenuText));
                OnPropertyChanged(nameof(UdpModeNoSleepMenuText));
            }
        }
    }

    public string SelectedConfigurationWriteMode
    {
        get => _selectedConfigurationWriteMode;
        set
        {
            // "Insert" is accepted as another name for "Merge", so the getter never returns
            // "Insert". For example, setting "Insert" while the mode is "Merge" normalizes to
            // "Merge". SetProperty then reports no change, and neither notifications nor the
            // warnings refresh run.
            var normalized = string.Equals(value, "Insert", StringComparison.Ordinal)
                ? "Merge"
                : value;
            if (SetProperty(ref _selectedConfigurationWriteMode, normalized))
            {
                OnPropertyChanged(nameof(ConfigurationWriteButtonText));
                OnPropertyChanged(nameof(WriteModeMergeMenuText));
                OnPropertyChanged(nameof(WriteModeReplaceMenuText));
                // The warning set depends on the write mode, so it is rebuilt after the button and
                // menu texts are notified.
                RefreshConfigurationWarnings();
            }
        }
    }

    public string SelectedConfigurationImportMode
    {
        get => _selectedConfigurationImportMode;
        set
        {
            if (SetProperty(ref _selectedConfigurationImportMode, value))
            {
                OnPropertyChanged(nameof(ConfigurationImportButtonText));
                OnPropertyChanged(nameof(ImportModeReplaceMenuText));
                OnPropertyChanged(nameof(ImportModeMergeMenuText));
            }
        }
    }

    public string SelectedAppTheme
    {
        get => _selectedAppTheme;
        set => SetProperty(ref _selectedAppTheme, value);
    }

    public DeviceSummary? SelectedDevice
    {
        get => _selectedDevice;
        // The setter is private, so only this class changes the selection. Firmware tracking is
        // reset and the image and advanced operations are reloaded before any notification is
        // raised. Bindings that react to the notifications therefore already see state that
        // matches the new device, and the warnings refresh runs last.
        private set
        {
            if (SetProperty(ref _selectedDevice, value))
            {
                ResetFirmwareChangeTracking();
                RefreshSelectedDeviceFamilyImage();
                ReloadAdvancedOperations();
                OnPropertyChanged(nameof(SelectedDeviceTitle));
                OnPropertyChanged(nameof(SelectedDeviceSubtitle));
                OnPropertyChanged(nameof(SelectedDeviceEndpoint));
                OnPropertyChanged(nameof(SelectedDeviceLastSeen));
                OnPropertyChanged(nameof(SelectedDeviceNotes));
                OnPropertyChanged(nameof(CanUseLocalFirmwareMaintenance));
                OnPropertyChanged(nameof(CanUploadDallas));
                OnPropertyChanged(nameof(CanDisconnectRemoteDevice));
                OnPropertyChanged(nameof(CanReadConfiguration));
                OnPropertyChanged(nameof(CanWriteConfiguration));
                OnPropertyChanged(nameof(CanRestartConfiguration));
                OnPropertyChanged(nameof(CanReadFirmware));
                OnPropertyChanged(nameof(CanUpgradeFirmware));
                OnPropertyChanged(nameof(CanUpgradeExtensionFirmware));
                OnPropertyChanged(nameof(CanReadParameters));
                OnPropertyChanged(nameof(CanToggleDeviceDebug));
                OnPropertyChanged(nameof(CanChangeConfigurationMode));
                OnPropertyChanged(nameof(CanUseAdvancedSet));
                OnPropertyChanged(nameof(CanUseAdvancedGet));
                OnPropertyChanged(nameof(AdvancedSetTooltipText));
                OnPropertyChanged(nameof(AdvancedGetTooltipText));
                OnPropertyChanged(nameof(AdvancedAvailabilityWarningVisible));
                OnPropertyChanged(nameof(AdvancedAvailabilityWarningVisibility));
                OnPropertyChanged(nameof(AdvancedAvailabilityWarningTooltipText));
                OnPropertyChanged(nameof(FirmwareBackgroundUpgradeWarningVisible));
                OnPropertyChanged(nameof(FirmwareBackgroundUpgradeWarningVisibility));
                OnPropertyChanged(nameof(FirmwareBackgroundUpgradeWarningTooltipText));
                OnPropertyChanged(nameof(HasConfigurationSourceWarning));
                OnPropertyChanged(nameof(ConfigurationSourceWarningVisibility));
                OnPropertyChanged(nameof(ConfigurationSourceWarningTooltip));
                RefreshConfigurationWarnings();
            }
        }
    }

    public ConfigurationEntryViewModel? SelectedConfiguration
    {
        get => _selectedConfiguration;
        set => SetProperty(ref _selectedConfiguration, value);
    }

    public FirmwareEntryViewModel? SelectedFirmware
    {
        get => _selectedFirmware;
        set => SetProperty(ref _selectedFirmware, value);
    }

    public ParameterEntryViewModel? SelectedParameter
    {
        get => _selectedParameter;
        set => SetProperty(ref _selectedParameter, value);
    }

    public string StatusText
    {
        get => _statusText;
        set => SetProperty(ref _statusText, value);
    }

    public string ConnectionSummary
    {
        get => _connectionSummary;
        set => SetProperty(ref _connectionSummary, value);
    }

    public double Progress
    {
        get => _progress;
        set => SetProperty(ref _progress, value);
    }

    public bool DebugEnabled
    {
        get => _debugEnabled;
        set
        {
            // The log message is appended after the flag has changed, so the enabled and paused
            // notices are both written through the updated state.
            if (SetProperty(ref _debugEnabled, value))
            {
                OnPropertyChanged(nameof(DebugToggleText));
                OnPropertyChanged(nameof(DebugToggleGlyph));
                AppendDebug(value ? "Application logging enabled." : "Application logging paused.", true);
            }
        }
    }

    public bool DeviceDebugEnabled
    {
        get => _deviceDebugEnabled;
        set
        {
            if (SetProperty(ref _deviceDebugEnabled, value))
            {
                OnPropertyChanged(nameof(DeviceDebugToggleText));
                OnPropertyChanged(nameof(DeviceDebugToggleGlyph));
                AppendDeviceDebug(value ? "Device debug enabled." : "Device debug paused.", true);
                // Turning device debug on or off is also passed to the local debug session. The
                // baud rate setter does the same, so either change reapplies the session.
                RefreshLocalDebugSession();
            }
        }
    }

    public bool EnableApplicationLogOnStartup
    {
        get => _enableApplicationLogOnStartup;
        set
        {
            if (SetProperty(ref _enableApplicationLogOnStartup, value))
            {
                // Saved without waiting, as with the language. A failure of this save is not seen
                // by the setter.
                _ = SaveAppStateAsync();
            }
        }
    }

    public bool LogLevel2Enabled
    {
        get => _logLevel2Enabled;
        set
        {
            if (SetProperty(ref _logLevel2Enabled, value))
            {
                // This flag alone does not start remote tracing. The logging predicate passed to
                // the service also requires DebugEnabled.
                AppendDebug(value ? "Remote Level 2 tracing enabled." : "Remote Level 2 tracing disabled.", true);
            }
        }
    }

    public bool IsBusy
    {
        get => _isBusy;
        // When busy flips, every action availability flag, tooltip, warning and update button
        // visibility is raised again, so commands turn off or on together.
        private set
        {
            if (SetProperty(ref _isBusy, value))
            {
                OnPropertyChanged(nameof(CanUploadDallas));
                OnPropertyChanged(nameof(CanReadConfiguration));
                OnPropertyChanged(nameof(CanWriteConfiguration));
                OnPropertyChanged(nameof(CanRestartConfiguration));
                OnPropertyChanged(nameof(CanReadFirmware));
                OnPropertyChanged(nameof(CanUpgradeFirmware));
                OnPropertyChanged(nameof(CanUpgradeExtensionFirmware));
                OnPropertyChanged(nameof(CanReadParameters));
                OnPropertyChanged(nameof(CanToggleDeviceDebug));
                OnPropertyChanged(nameof(CanDisconnectRemoteDevice));
                OnPropertyChanged(nameof(CanChangeConfigurationMode));
                OnPropertyChanged(nameof(CanUseAdvancedSet));
                OnPropertyChanged(nameof(CanUseAdvancedGet));
                OnPropertyChanged(nameof(AdvancedSetTooltipText));
                OnPropertyChanged(nameof(AdvancedGetTooltipText));
                OnPropertyChanged(nameof(AdvancedAvailabilityWarningVisible));
                OnPropertyChanged(nameof(AdvancedAvailabilityWarningVisibility));
                OnPropertyChanged(nameof(AdvancedAvailabilityWarningTooltipText));
                OnPropertyChanged(nameof(FirmwareBackgroundUpgradeWarningVisible));
                OnPropertyChanged(nameof(FirmwareBackgroundUpgradeWarningVisibility));
                OnPropertyChanged(nameof(FirmwareBackgroundUpgradeWarningTooltipText));
                OnPropertyChanged(nameof(CanInstallCatalogUpdate));
                OnPropertyChanged(nameof(CanClearInstalledCatalog));
                OnPropertyChanged(nameof(CanDownloadApplicationUpdate));
                OnPropertyChanged(nameof(CatalogUpdateButtonVisibility));
                OnPropertyChanged(nameof(ApplicationUpdateButtonVisibility));
                OnPropertyChanged(nameof(ClearInstalledCatalogButtonVisibility));
            }
        }
    }

    /// <summary>
    /// These two are read-only views of fields set elsewhere in this class. No change notification
    /// is raised for them.
    /// </summary>
    public bool LastBusyOperationTimedOut => _lastBusyOperationTimedOut;

    public string? LastBusyFailureMessage => _lastBusyFailureMessage;

    /// <summary>
    /// Each revision counter raises PropertyChanged only when set to a new number. Assigning the
    /// current value again raises nothing.
    /// </summary>
    public int DeviceTreeRevision
    {
        get => _deviceTreeRevision;
        private set => SetProperty(ref _deviceTreeRevision, value);
    }

    public int FirmwareEntriesRevision
    {
        get => _firmwareEntriesRevision;
        private set => SetProperty(ref _firmwareEntriesRevision, value);
    }

    public int ParameterEntriesRevision
    {
        get => _parameterEntriesRevision;
        private set => SetProperty(ref _parameterEntriesRevision, value);
    }

    public BitmapImage? SelectedDeviceFamilyImageSource
    {
        get => _selectedDeviceFamilyImageSource;
        private set
        {
            if (SetProperty(ref _selectedDeviceFamilyImageSource, value))
            {
                OnPropertyChanged(nameof(SelectedDeviceFamilyImageVisibility));
            }
        }
    }

    /// <summary>
    /// The image is visible exactly when an image source is set. The
    /// SelectedDeviceFamilyImageSource setter raises this property whenever the source changes.
    /// </summary>
    public Visibility SelectedDeviceFamilyImageVisibility =>
        SelectedDeviceFamilyImageSource is null ? Visibility.Collapsed : Visibility.Visible;

    public string ServerAddress
    {
        get => _serverAddress;
        set
        {
            if (SetProperty(ref _serverAddress, value))
            {
                // The thumbprint shown is looked up by server address, so editing the address also
                // has to refresh it.
                OnPropertyChanged(nameof(ServerTrustedThumbprint));
            }
        }
    }

    public string ServerPort
    {
        get => _serverPort;
        set => SetProperty(ref _serverPort, value);
    }

    public string ServerConnectionType
    {
        get => _serverConnectionType;
        set => SetProperty(ref _serverConnectionType, value);
    }

    public string ServerTrustedThumbprint
    {
        get
        {
            // A null, empty or whitespace-only thumbprint is replaced by the localized
            // "unavailable" text, so the bound field is never blank.
            var thumbprint = GetTrustedServerThumbprint(ServerAddress);
            return string.IsNullOrWhiteSpace(thumbprint)
                ? UiLanguageService.Instance.Texts.CatalogVersionUnavailable
                : thumbprint;
        }
    }

    public string ServerUser
    {
        get => _serverUser;
        set
        {
            // Server credentials feed the warning check, so changing the user name or the password
            // rebuilds the warnings.
            if (SetProperty(ref _serverUser, value))
            {
                RefreshConfigurationWarnings();
            }
        }
    }

    public bool IsWorkspaceRefreshing
    {
        get => _isWorkspaceRefreshing;
        private set
        {
            if (SetProperty(ref _isWorkspaceRefreshing, value))
            {
                OnPropertyChanged(nameof(WorkspaceRefreshProgressVisibility));
            }
        }
    }

    /// <summary>
    /// Shows the refresh progress indicator only while IsWorkspaceRefreshing is true.
    /// </summary>
    public Visibility WorkspaceRefreshProgressVisibility =>
        IsWorkspaceRefreshing ? Visibility.Visible : Visibility.Collapsed;

    public string ServerPassword
    {
        get => _serverPassword;
        set
        {
            if (SetProperty(ref _serverPassword, value))
            {
                RefreshConfigurationWarnings();
            }
        }
    }

    /// <summary>
    /// Asks each configuration entry to reapply its theme-dependent state. Entries added later are
    /// not covered by a call made before they were added.
    /// </summary>
    public void RefreshConfigurationEntryThemeState()
    {
        foreach (var configuration in ConfigurationEntries)
        {
            configuration.RefreshThemeState();
        }
    }

    public string RepositoryAddress
    {
        get => _repositoryAddress;
        set => SetProperty(ref _repositoryAddress, value);
    }

    public string RepositoryPort
    {
        get => _repositoryPort;
        set => SetProperty(ref _repositoryPort, value);
    }

    public string RepositoryUser
    {
        get => _repositoryUser;
        set => SetProperty(ref _repositoryUser, value);
    }

    public string RepositoryPassword
    {
        get => _repositoryPassword;
        set => SetProperty(ref _repositoryPassword, value);
    }

    public string PreferredLocalDevice
    {
        get => _preferredLocalDevice;
        set => SetProperty(ref _preferredLocalDevice, value);
    }

    public AdvancedOperationDefinition? SelectedAdvancedOperation
    {
        get => _selectedAdvancedOperation;
        set
        {
            // Availability and warning properties are raised before the choice is remembered, and
            // only when the selection actually changes.
            if (SetProperty(ref _selectedAdvancedOperation, value))
            {
                OnPropertyChanged(nameof(CanUseAdvancedSet));
                OnPropertyChanged(nameof(CanUseAdvancedGet));
                OnPropertyChanged(nameof(AdvancedSetTooltipText));
                OnPropertyChanged(nameof(AdvancedGetTooltipText));
                OnPropertyChanged(nameof(AdvancedAvailabilityWarningVisible));
                OnPropertyChanged(nameof(AdvancedAvailabilityWarningVisibility));
                OnPropertyChanged(nameof(AdvancedAvailabilityWarningTooltipText));
                OnPropertyChanged(nameof(FirmwareBackgroundUpgradeWarningVisible));
                OnPropertyChanged(nameof(FirmwareBackgroundUpgradeWarningVisibility));
                OnPropertyChanged(nameof(FirmwareBackgroundUpgradeWarningTooltipText));
                RememberSelectedAdvancedOperation(value);
            }
        }
    }

    public string AdvancedLog
    {
        get => _advancedLog;
        set => SetProperty(ref _advancedLog, value);
    }

    public string DebugLogText
    {
        get => _debugLogText;
        private set => SetProperty(ref _debugLogText, value);
    }

    public string DeviceDebugText
    {
        get => _deviceDebugText;
        private set => SetProperty(ref _deviceDebugText, value);
    }

    /// <summary>
    /// For example, a device with Description "Meter" and Identifier "A1" gives "Meter (A1)". With
    /// no device selected, a fixed prompt is returned.
    /// </summary>
    public string SelectedDeviceTitle =>
        SelectedDevice is null
            ? "No device selected"
            : $"{SelectedDevice.Description} ({SelectedDevice.Identifier})";

    public string SelectedDeviceSubtitle =>
        SelectedDevice is null
            ? "Choose a local or remote node from the explorer."
            : $"{SelectedDevice.Name} - {SelectedDevice.FirmwareVersion}";

    /// <summary>
    /// Falls back to "n/a" both when no device is selected and when the selected device's endpoint
    /// is null. SelectedDeviceLastSeen does the same with LastSeen.
    /// </summary>
    public string SelectedDeviceEndpoint => SelectedDevice?.Endpoint ?? "n/a";

    public string SelectedDeviceLastSeen => SelectedDevice?.LastSeen ?? "n/a";

    public string SelectedDeviceNotes => SelectedDevice?.Notes ?? "Select a device to see configuration and firmware context.";

    /// <summary>
    /// The text and glyph describe the action the toggle will take. While logging is on they offer
    /// Pause, and while it is off they offer Play or Enable.
    /// </summary>
    public string DebugToggleText => DebugEnabled
        ? UiLanguageService.Instance.Texts.LogPause
        : UiLanguageService.Instance.Texts.LogEnable;

    public Symbol DebugToggleGlyph => DebugEnabled ? Symbol.Pause : Symbol.Play;

    public string DeviceDebugToggleText => DeviceDebugEnabled
        ? UiLanguageService.Instance.Texts.DebugPause
        : UiLanguageService.Instance.Texts.DebugEnable;

    public Symbol DeviceDebugToggleGlyph => DeviceDebugEnabled ? Symbol.Pause : Symbol.Play;

    /// <summary>
    /// Reads the version from a static member, so it involves no state of this instance and raises
    /// no change notification.
    /// </summary>
    public string ApplicationVersionText => CatalogPackageService.CurrentApplicationVersion;

    /// <summary>
    /// The order of the switch arms matters. When the state is Available but the version string is
    /// null or whitespace, the guarded arm is skipped and the default "not checked" text is shown.
    /// When the state is Available and the version is "2.1", the arm returns "2.1".
    /// </summary>
    public string AvailableApplicationVersionText =>
        _applicationVersionAvailabilityState switch
        {
            ApplicationVersionAvailabilityState.Checking => UiLanguageService.Instance.Texts.CatalogVersionChecking,
            ApplicationVersionAvailabilityState.Unavailable => UiLanguageService.Instance.Texts.CatalogVersionUnavailable,
            ApplicationVersionAvailabilityState.Available when !string.IsNullOrWhiteSpace(_availableApplicationVersion)
                => _availableApplicationVersion,
            _ => UiLanguageService.Instance.Texts.CatalogVersionNotChecked
        };

    public bool IsApplicationVersionCheckRunning
    {
        get => _isApplicationVersionCheckRunning;
        private set
        {
            // The download command and update button are re-evaluated both when a check starts or
            // ends and when availability changes. Both flags affect them.
            if (SetProperty(ref _isApplicationVersionCheckRunning, value))
            {
                OnPropertyChanged(nameof(ApplicationVersionProgressVisibility));
                OnPropertyChanged(nameof(CanDownloadApplicationUpdate));
                OnPropertyChanged(nameof(ApplicationUpdateButtonVisibility));
            }
        }
    }

    public bool IsApplicationUpdateAvailable
    {
        get => _isApplicationUpdateAvailable;
        private set
        {
            // Besides the download command and button, availability also controls whether the
            // available-version text is shown.
            if (SetProperty(ref _isApplicationUpdateAvailable, value))
            {
                OnPropertyChanged(nameof(CanDownloadApplicationUpdate));
                OnPropertyChanged(nameof(ApplicationAvailableVersionVisibility));
                OnPropertyChanged(nameof(ApplicationUpdateButtonVisibility));
            }
        }
    }
}
