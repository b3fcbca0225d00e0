using System.Text.Json;
using Microsoft.Windows.AppNotifications;
using Microsoft.Windows.AppNotifications.Builder;
using TorveNia.Models;
using TorveNia.Services;

namespace TorveNia.ViewModels;

/// <summary>
/// The actions the screens start (reads, clears, logs, settings, updates, device tree selection),
/// the configuration write plan, and what the data access warning reads.
/// </summary>
public sealed partial class MainViewModel : ObservableObject
{
    private const int AutomaticPopupDismissSeconds = 10;

    public enum DetailViewMode
    {
        Standard,
        AdvancedWorkspace
    }

    public enum PopupSeverity
    {
        Success
    }

    /// <summary>
    /// The catalog names of the options the data access warning checks.
    /// </summary>
    private enum ConfigurationWarningOptionName
    {
        DataAccess,
        DataAccessRemote,
        DataAccessCellularDefault
    }

    /// <summary>
    /// Set by the window while the Advanced tab is open.
    /// </summary>
    public DetailViewMode ViewMode { get; set; }

    private static UiTextCatalog TextCatalog => UiLanguageService.Instance.Texts;

    /// <summary>
    /// The selected remote device with the settings the server needs; null otherwise. A local port
    /// serves one client at a time, so a local device is not read in the background.
    /// </summary>
    private (DeviceSummary Device, ConnectionSettings Settings)? SelectedDeviceSource
        => SelectedDevice is { ConnectionKind: ConnectionKind.RemoteServer } device ? (device, GetConnectionSettings()) : null;

    public Task RefreshFirmwareAsync(CancellationToken cancellationToken = default)
        => LoadFirmwareEntriesAsync(cancellationToken);

    public Task RefreshParametersAsync(CancellationToken cancellationToken = default)
        => LoadParameterEntriesAsync(cancellationToken);

    /// <summary>
    /// A local device is read whole: configuration, then firmware (which gives its family and
    /// IMEI), then parameters.
    /// </summary>
    public async Task RefreshAllLocalDataAsync()
    {
        await LoadConfigurationEntriesAsync();
        await LoadFirmwareEntriesAsync();
        await LoadParameterEntriesAsync();
    }

    public Task ClearBlackBoxAsync()
        => ClearLocalDeviceAsync(clearSettings: false);

    public Task ClearFirmwareSettingsAsync()
        => ClearLocalDeviceAsync(clearSettings: true);

    private async Task ClearLocalDeviceAsync(bool clearSettings)
    {
        if (!TryPrepareLocalFirmwareClear(out var imei, out var errorMessage))
        {
            StatusText = errorMessage ?? string.Empty;
            return;
        }

        var device = SelectedDevice!;
        await RunBusyAsync(
            UiLanguageService.Instance.Texts.ClearingDataOn(device.Name),
            async token =>
            {
                if (clearSettings)
                {
                    await _workspaceService.ClearLocalSettingsAsync(device, GetConnectionSettings(), imei, token);
                    StatusText = UiLanguageService.Instance.Texts.SettingsClearedOn(device.Name);
                }
                else
                {
                    await _workspaceService.ClearLocalBlackBoxAsync(device, GetConnectionSettings(), imei, token);
                    StatusText = UiLanguageService.Instance.Texts.BlackBoxClearedOn(device.Name);
                }

                AppendDebug(StatusText);
            },
            CancellationToken.None);
    }

    public void ClearDebug()
    {
        while (_pendingDebugLines.TryDequeue(out _))
        {
        }

        _debugLogLines.Clear();
        _debugLogBuffer.Clear();
        DebugLogText = string.Empty;
    }

    public void ClearDeviceDebug() => ClearDeviceDebugBuffer();

    public void LogDebugLine(string line) => AppendDebug(line);

    /// <summary>
    /// Writes the current settings to a settings file, which then becomes the one restored at
    /// startup.
    /// </summary>
    public async Task SaveSettingsAsync(string filePath)
    {
        var settings = new AppSettingsFile
        {
            SelectedSourceMode = SelectedSourceMode,
            SelectedDeviceFamily = SelectedDeviceFamily,
            SelectedBaudRate = SelectedBaudRate,
            SelectedUdpMode = SelectedUdpMode,
            SelectedAppTheme = SelectedAppTheme,
            ServerAddress = ServerAddress,
            ServerPort = ServerPort,
            ServerConnectionType = ServerConnectionType,
            ServerUser = ServerUser,
            ServerPassword = ServerPassword,
            RepositoryAddress = RepositoryAddress,
            RepositoryPort = RepositoryPort,
            RepositoryUser = RepositoryUser,
            RepositoryPassword = RepositoryPassword,
            PreferredLocalDevice = PreferredLocalDevice
        };
        await File.WriteAllTextAsync(filePath, JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true }));
        _currentSettingsFilePath = filePath;
        await SaveAppStateAsync();
        StatusText = UiLanguageService.Instance.Texts.SettingsSavedTo(Path.GetFileName(filePath));
    }

    public async Task LoadSettingsAsync(string filePath)
    {
        try
        {
            await ApplySettingsFileAsync(filePath, persistAsCurrent: true);
        }
        catch (Exception ex)
        {
            // Not JSON, "null" or another shape: the settings stay as they are.
            StatusText = ex.Message;
            return;
        }

        StatusText = UiLanguageService.Instance.Texts.SettingsLoadedFrom(Path.GetFileName(filePath));
    }

    public Task RefreshCatalogVersionInfoAsync() => CheckForCatalogUpdateAsync(CancellationToken.None);

    public Task RefreshApplicationVersionInfoAsync() => CheckForApplicationUpdateAsync(CancellationToken.None);

    public Task OpenApplicationUpdateDownloadAsync() => TryDownloadAvailableApplicationUpdateAsync(CancellationToken.None);

    /// <summary>
    /// Installs the remote catalog, then reloads everything built from the catalog.
    /// </summary>
    public async Task InstallCatalogUpdateAsync()
    {
        if (!await TryRefreshCatalogAsync(CancellationToken.None).ConfigureAwait(false))
        {
            return;
        }

        await RunOnUiThreadAsync(() =>
        {
            ReloadCatalogRuntime();
            IsCatalogUpdateAvailable = false;
            StatusText = UiLanguageService.Instance.Texts.CatalogUpdatedTo(CurrentCatalogVersionText);
        }).ConfigureAwait(false);
    }

    public void UpdateDeviceTreeMultiSelectMode(bool isMultiSelectMode)
    {
        _isDeviceTreeMultiSelectMode = isMultiSelectMode;
        RaiseSelectionDependentProperties();
    }

    public void UpdateSelectedDeviceSelectionCounts(int selectedCount, int remoteSelectedCount)
    {
        _selectedDeviceSelectionCount = selectedCount;
        _selectedRemoteDeviceSelectionCount = remoteSelectedCount;
        RaiseSelectionDependentProperties();
    }

    private void RaiseSelectionDependentProperties()
    {
        OnPropertyChanged(nameof(CanUploadDallas));
        OnPropertyChanged(nameof(CanReadConfiguration));
        OnPropertyChanged(nameof(CanDisconnectRemoteDevice));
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
    }

    /// <summary>
    /// Merge writes the entries that are new or changed; Replace writes every entry left in the
    /// list (and the save deletes the device's others). The full write list, for other devices of
    /// a batch, is every entry left that can be encoded. Entries marked for deletion that were
    /// never on the device are only dropped. Fails, with StatusText saying why, when a value is
    /// invalid or a changed entry can't be written.
    /// </summary>
    private bool TryPrepareConfigurationWritePlan(
        out List<ConfigurationEntryViewModel> targetEntries,
        out List<ConfigurationEntryViewModel> stagedOnlyRemovals,
        out List<ConfigurationEntryViewModel> entriesToWrite)
    {
        var activeEntries = ConfigurationEntries.Where(entry => !entry.IsMarkedForDeletion).ToList();
        stagedOnlyRemovals = ConfigurationEntries.Where(entry => entry.IsMarkedForDeletion && !entry.ExistsOnDevice).ToList();
        entriesToWrite = activeEntries.Where(entry => entry.CanEncode).ToList();
        targetEntries = string.Equals(SelectedConfigurationWriteMode, "Replace", StringComparison.Ordinal)
            ? activeEntries
            : activeEntries.Where(entry => entry.IsDirty || !entry.ExistsOnDevice).ToList();

        var invalid = activeEntries.Where(entry => entry.HasValidationError).Select(entry => entry.Name).ToList();
        if (invalid.Count > 0)
        {
            StatusText = UiLanguageService.Instance.Texts.ValidationFailedFor(string.Join(", ", invalid));
            return false;
        }

        var notWritable = activeEntries.Where(entry => !entry.CanEncode && (entry.IsDirty || !entry.ExistsOnDevice)).Select(entry => entry.Name).ToList();
        if (notWritable.Count > 0)
        {
            StatusText = UiLanguageService.Instance.Texts.WriteNotAvailableFor(string.Join(", ", notWritable));
            return false;
        }

        return true;
    }

    /// <summary>
    /// The (PID, length) pairs the catalog defines under the option's name.
    /// </summary>
    private (ushort Pid, ushort Length)[] GetConfigurationOptionCandidates(ConfigurationWarningOptionName optionName)
    {
        return _workspaceService.ConfigurationDefinitions
            .Where(definition => string.Equals(definition.Name, optionName.ToString(), StringComparison.Ordinal))
            .Select(definition => (definition.Pid, definition.Length))
            .ToArray();
    }

    private static string GetRawValueDisplayText(byte[] rawValue) => Convert.ToHexString(rawValue);

    /// <summary>
    /// Shows a Windows notification; a later one with the same id replaces it. Where notifications
    /// can't be shown, the application log still has it.
    /// </summary>
    private void AddNotification(PopupSeverity severity, string header, string message, string id, string source, int autoDismissSeconds)
    {
        AppendDebug($"{severity}: {header} {message}");
        try
        {
            var notification = new AppNotificationBuilder().AddText(header).AddText(message).BuildNotification();
            notification.Tag = id;
            notification.Group = source;
            notification.Expiration = DateTimeOffset.Now.AddSeconds(autoDismissSeconds);
            AppNotificationManager.Default.Show(notification);
        }
        catch (Exception ex)
        {
            AppendDebug($"Notification not shown: {ex.Message}");
        }
    }
}
