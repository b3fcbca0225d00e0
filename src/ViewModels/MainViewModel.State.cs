/*
 * Holds the derived state of the main view model: flags, visibilities and localized texts that the
 * UI binds to, computed fresh on each read from a few backing fields. The private setters raise
 * change notifications for the properties that depend on them. Helpers reload the catalog version,
 * advanced operations and device families while keeping the current selection where they can.
 * Other helpers compare catalog manifests and marshal work to the UI thread. Startup loads
 * settings and then refreshes the workspace, which rebuilds the device tree and restores the
 * previous selection by device id and connection kind.
 */
using System.Globalization;
using System.Net.Http;
using Microsoft.UI.Xaml;
using TorveNia.Models;
using TorveNia.Services;

namespace TorveNia.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// An application download is offered only when all four hold: an update is flagged, no version
    /// check is running, nothing else is busy, and a non-blank download URL is known.
    /// </summary>
    public bool CanDownloadApplicationUpdate =>
        IsApplicationUpdateAvailable &&
        !IsApplicationVersionCheckRunning &&
        !IsBusy &&
        !string.IsNullOrWhiteSpace(_availableApplicationDownloadUrl);

    public Visibility ApplicationAvailableVersionVisibility => IsApplicationUpdateAvailable ? Visibility.Visible : Visibility.Collapsed;
    public Visibility ApplicationVersionProgressVisibility => IsApplicationVersionCheckRunning ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>
    /// Follows CanDownloadApplicationUpdate rather than IsApplicationUpdateAvailable, so the button
    /// collapses while busy even though the available version stays visible.
    /// </summary>
    public Visibility ApplicationUpdateButtonVisibility => CanDownloadApplicationUpdate ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>
    /// The comparison ignores case; a null last-seen version matches only if ApplicationVersionText
    /// is also null.
    /// </summary>
    public bool HasSeenCurrentApplicationVersion => string.Equals(_lastSeenApplicationVersion, ApplicationVersionText, StringComparison.OrdinalIgnoreCase);
    public string? AvailableApplicationDownloadUrl => _availableApplicationDownloadUrl;
    public string SelectedSourceModeDisplayText => UiLanguageService.Instance.Texts.GetSourceModeDisplayText(SelectedSourceMode);
    /// <summary>
    /// A null, empty or whitespace version falls back to the localized built-in label; the ! is
    /// justified by that check.
    /// </summary>
    public string CurrentCatalogVersionText => string.IsNullOrWhiteSpace(_currentCatalogVersion)
        ? UiLanguageService.Instance.Texts.CatalogVersionBuiltIn
        : _currentCatalogVersion!;

    /// <summary>
    /// The Available state shows the version only when it is non-blank; Available with a blank
    /// version, and any state not listed, fall to the not-checked text.
    /// </summary>
    public string AvailableCatalogVersionText => _catalogVersionAvailabilityState switch
    {
        CatalogVersionAvailabilityState.Checking => UiLanguageService.Instance.Texts.CatalogVersionChecking,
        CatalogVersionAvailabilityState.Unavailable => UiLanguageService.Instance.Texts.CatalogVersionUnavailable,
        CatalogVersionAvailabilityState.Available when !string.IsNullOrWhiteSpace(_availableCatalogVersion) => _availableCatalogVersion!,
        _ => UiLanguageService.Instance.Texts.CatalogVersionNotChecked
    };

    public bool IsCatalogVersionCheckRunning
    {
        get => _isCatalogVersionCheckRunning;
        private set
        {
            // SetProperty returns true only when the value really changed, so dependent
            // notifications are raised only then. The progress indicator reads this flag together
            // with IsCatalogUpdateRunning.
            if (SetProperty(ref _isCatalogVersionCheckRunning, value))
            {
                OnPropertyChanged(nameof(CatalogVersionProgressVisibility));
            }
        }
    }

    public bool IsCatalogUpdateRunning
    {
        get => _isCatalogUpdateRunning;
        private set
        {
            // Each property listed below reads this flag, so each must be re-raised or its binding
            // keeps showing the old value.
            if (SetProperty(ref _isCatalogUpdateRunning, value))
            {
                OnPropertyChanged(nameof(CanInstallCatalogUpdate));
                OnPropertyChanged(nameof(CanClearInstalledCatalog));
                OnPropertyChanged(nameof(CatalogUpdateButtonVisibility));
                OnPropertyChanged(nameof(ClearInstalledCatalogButtonVisibility));
                OnPropertyChanged(nameof(CatalogVersionProgressVisibility));
            }
        }
    }

    public bool IsCatalogUpdateAvailable
    {
        get => _isCatalogUpdateAvailable;
        private set
        {
            // The install button and the available-version label both depend on this flag; the
            // clear button does not, so it is not notified here.
            if (SetProperty(ref _isCatalogUpdateAvailable, value))
            {
                OnPropertyChanged(nameof(CanInstallCatalogUpdate));
                OnPropertyChanged(nameof(CatalogUpdateButtonVisibility));
                OnPropertyChanged(nameof(CatalogAvailableVersionVisibility));
            }
        }
    }

    public bool CanInstallCatalogUpdate =>
        IsCatalogUpdateAvailable &&
        !IsCatalogUpdateRunning &&
        !IsBusy;

    /// <summary>
    /// _hasInstalledCatalogPackage is set by RefreshInstalledCatalogVersionState, so this stays
    /// false until that method has run.
    /// </summary>
    public bool CanClearInstalledCatalog =>
        _hasInstalledCatalogPackage &&
        !IsCatalogUpdateRunning &&
        !IsBusy;

    public Visibility CatalogUpdateButtonVisibility => CanInstallCatalogUpdate ? Visibility.Visible : Visibility.Collapsed;
    public Visibility ClearInstalledCatalogButtonVisibility => CanClearInstalledCatalog ? Visibility.Visible : Visibility.Collapsed;
    public Visibility CatalogAvailableVersionVisibility => IsCatalogUpdateAvailable ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>
    /// Shown while either a version check or a catalog install runs; both setters raise this
    /// property for that reason.
    /// </summary>
    public Visibility CatalogVersionProgressVisibility =>
        IsCatalogVersionCheckRunning || IsCatalogUpdateRunning
            ? Visibility.Visible
            : Visibility.Collapsed;
    /// <summary>
    /// With no device selected the null-conditional yields null, which is not equal to LocalSerial,
    /// so the result is false.
    /// </summary>
    public bool CanUseLocalFirmwareMaintenance => SelectedDevice?.ConnectionKind == ConnectionKind.LocalSerial;

    public bool CanUploadDallas
    {
        get
        {
            // In single selection the device must not be LocalUsb. In multi-select mode only the
            // count of selected remote devices matters, and SelectedDevice is ignored.
            if (!_isDeviceTreeMultiSelectMode)
            {
                return SelectedDevice is not null
                    && SelectedDevice.ConnectionKind != ConnectionKind.LocalUsb
                    && !IsBusy;
            }

            return _selectedRemoteDeviceSelectionCount > 0 && !IsBusy;
        }
    }

    /// <summary>
    /// The read and firmware operations below act on one device, so each is false in multi-select
    /// mode.
    /// </summary>
    public bool CanReadConfiguration => SelectedDevice is not null && !_isDeviceTreeMultiSelectMode && !IsBusy;
    /// <summary>
    /// Either a selected remote device or any remote devices in the tree selection enable
    /// disconnect, whatever the current selection mode.
    /// </summary>
    public bool CanDisconnectRemoteDevice => (SelectedDevice?.ConnectionKind == ConnectionKind.RemoteServer || _selectedRemoteDeviceSelectionCount > 0) && !IsBusy;
    /// <summary>
    /// Unlike the remote-only checks, write and restart accept a selection count of any connection
    /// kind.
    /// </summary>
    public bool CanWriteConfiguration => (SelectedDevice is not null || _selectedDeviceSelectionCount > 0) && !IsBusy;
    public bool CanRestartConfiguration => (SelectedDevice is not null || _selectedDeviceSelectionCount > 0) && !IsBusy;
    public bool CanReadFirmware => SelectedDevice is not null && !_isDeviceTreeMultiSelectMode && !IsBusy;
    public bool CanUpgradeFirmware => SelectedDevice is not null && !_isDeviceTreeMultiSelectMode && !IsBusy;

    public bool CanUpgradeExtensionFirmware =>
        SelectedDevice?.ConnectionKind == ConnectionKind.RemoteServer
        && !_isDeviceTreeMultiSelectMode
        && !IsBusy;
    public bool CanReadParameters => SelectedDevice is not null && !_isDeviceTreeMultiSelectMode && !IsBusy;
    /// <summary>
    /// Only a single local serial or USB device can toggle debug; a null device matches neither
    /// pattern, so the result is false.
    /// </summary>
    public bool CanToggleDeviceDebug => !_isDeviceTreeMultiSelectMode && SelectedDevice?.ConnectionKind is ConnectionKind.LocalSerial or ConnectionKind.LocalUsb;
    public bool CanChangeConfigurationMode => (SelectedDevice?.ConnectionKind == ConnectionKind.RemoteServer || _selectedRemoteDeviceSelectionCount > 0) && !IsBusy;
    public bool CanUseAdvancedSet
    {
        get
        {
            var operation = SelectedAdvancedOperation;
            // Set needs a selected operation that supports set and no busy work; any failure
            // returns false before the device is looked at.
            if (operation is null || !operation.SupportsSet || IsBusy)
            {
                return false;
            }

            // For a single device the operation must also pass
            // IsAdvancedOperationAvailableForDevice; in multi-select mode only the remote
            // selection count is checked here.
            if (!_isDeviceTreeMultiSelectMode)
            {
                var device = SelectedDevice;
                return device is not null
                    && device.ConnectionKind == ConnectionKind.RemoteServer
                    && IsAdvancedOperationAvailableForDevice(operation, device);
            }

            return _selectedRemoteDeviceSelectionCount > 0;
        }
    }

    public bool CanUseAdvancedGet
    {
        get
        {
            var operation = SelectedAdvancedOperation;
            // Get additionally needs a PID; an operation that supports get but has no Pid is never
            // enabled.
            if (operation is null || !operation.SupportsGet || !operation.Pid.HasValue || IsBusy)
            {
                return false;
            }

            if (!_isDeviceTreeMultiSelectMode)
            {
                var device = SelectedDevice;
                return device is not null
                    && device.ConnectionKind == ConnectionKind.RemoteServer
                    && IsAdvancedOperationAvailableForDevice(operation, device);
            }

            return _selectedRemoteDeviceSelectionCount > 0;
        }
    }

    /// <summary>
    /// The same helper serves both tooltips; the set flag picks which capability is described, and
    /// the last argument supplies the base text.
    /// </summary>
    public string AdvancedSetTooltipText => GetAdvancedOperationTooltip(
        SelectedAdvancedOperation,
        set: true,
        UiLanguageService.Instance.Texts.AdvancedSetTooltip);

    public string AdvancedGetTooltipText => GetAdvancedOperationTooltip(
        SelectedAdvancedOperation,
        set: false,
        UiLanguageService.Instance.Texts.AdvancedGetTooltip);
    /// <summary>
    /// The warning shows whenever the computed tooltip text is non-blank, so the text is the only
    /// source of truth for visibility.
    /// </summary>
    public bool AdvancedAvailabilityWarningVisible => !string.IsNullOrWhiteSpace(AdvancedAvailabilityWarningTooltipText);

    public Visibility AdvancedAvailabilityWarningVisibility =>
        AdvancedAvailabilityWarningVisible ? Visibility.Visible : Visibility.Collapsed;

    public string AdvancedAvailabilityWarningTooltipText =>
        GetAdvancedAvailabilityWarningTooltipText();

    /// <summary>
    /// The kind is compared as the literal strings "Device", "Imported" and "New" in the switches
    /// below; any other value counts as unknown.
    /// </summary>
    public string ConfigurationSourceKind
    {
        get => _configurationSourceKind;
        private set
        {
            if (SetProperty(ref _configurationSourceKind, value))
            {
                OnPropertyChanged(nameof(HasConfigurationSourceWarning));
                OnPropertyChanged(nameof(ConfigurationSourceWarningVisibility));
                OnPropertyChanged(nameof(ConfigurationSourceWarningTooltip));
                OnPropertyChanged(nameof(ConfigurationMetadataSourceText));
            }
        }
    }

    public string? ConfigurationSourceIdentifier
    {
        get => _configurationSourceIdentifier;
        private set
        {
            // Unlike the kind and name setters, this one does not notify
            // ConfigurationMetadataSourceText, which never reads the identifier.
            if (SetProperty(ref _configurationSourceIdentifier, value))
            {
                OnPropertyChanged(nameof(HasConfigurationSourceWarning));
                OnPropertyChanged(nameof(ConfigurationSourceWarningVisibility));
                OnPropertyChanged(nameof(ConfigurationSourceWarningTooltip));
            }
        }
    }

    public string? ConfigurationSourceName
    {
        get => _configurationSourceName;
        private set
        {
            if (SetProperty(ref _configurationSourceName, value))
            {
                OnPropertyChanged(nameof(HasConfigurationSourceWarning));
                OnPropertyChanged(nameof(ConfigurationSourceWarningVisibility));
                OnPropertyChanged(nameof(ConfigurationSourceWarningTooltip));
                OnPropertyChanged(nameof(ConfigurationMetadataSourceText));
            }
        }
    }

    public string? ConfigurationMetadataDescription
    {
        get => _configurationMetadataDescription;
        set => SetProperty(ref _configurationMetadataDescription, value);
    }

    /// <summary>
    /// Device and Imported need a non-blank name, otherwise they fall to the unknown text. For
    /// example, kind "Device" with a null name shows the unknown source.
    /// </summary>
    public string ConfigurationMetadataSourceText => ConfigurationSourceKind switch
    {
        "Device" when !string.IsNullOrWhiteSpace(ConfigurationSourceName) => UiLanguageService.Instance.Texts.ConfigurationDetailsSourceDevice(ConfigurationSourceName!),
        "Imported" when !string.IsNullOrWhiteSpace(ConfigurationSourceName) => UiLanguageService.Instance.Texts.ConfigurationDetailsSourceImported(ConfigurationSourceName!),
        "New" => UiLanguageService.Instance.Texts.ConfigurationDetailsSourceNew,
        _ => UiLanguageService.Instance.Texts.ConfigurationDetailsSourceUnknown
    };

    public bool HasConfigurationWarnings => ConfigurationWarnings.Count > 0;
    public string ConfigurationWarningsHeaderText => $"{UiLanguageService.Instance.Texts.ConfigurationWarningsLabel} ({ConfigurationWarnings.Count})";
    /// <summary>
    /// The invariant culture keeps the badge digits independent of the user's locale.
    /// </summary>
    public string ConfigurationWarningsBadgeText => ConfigurationWarnings.Count.ToString(CultureInfo.InvariantCulture);
    public Visibility ConfigurationWarningsVisibility => HasConfigurationWarnings ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>
    /// A warning needs loaded entries and a selected device. For Device with an identifier, it
    /// warns when that identifier differs, ignoring case, from the selected device's; for example
    /// "ABC" against "abc" gives no warning. Imported and New always warn, and Device with a blank
    /// identifier never does.
    /// </summary>
    public bool HasConfigurationSourceWarning =>
        ConfigurationEntries.Count > 0
        && SelectedDevice is not null
        && ConfigurationSourceKind switch
        {
            "Device" when !string.IsNullOrWhiteSpace(ConfigurationSourceIdentifier) =>
                !string.Equals(ConfigurationSourceIdentifier, GetConfigurationSourceIdentifier(SelectedDevice), StringComparison.OrdinalIgnoreCase),
            "Imported" or "New" => true,
            _ => false
        };

    public Visibility ConfigurationSourceWarningVisibility => HasConfigurationSourceWarning ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// Blank unless HasConfigurationSourceWarning holds. The Device branch is reached only when
    /// that property has already required a non-blank identifier.
    /// </summary>
    public string ConfigurationSourceWarningTooltip =>
        !HasConfigurationSourceWarning
            ? string.Empty
            : ConfigurationSourceKind switch
            {
                "Device" => UiLanguageService.Instance.Texts.ConfigurationSourceWarningDevice(ConfigurationSourceName!, ConfigurationSourceIdentifier!),
                "Imported" => UiLanguageService.Instance.Texts.ConfigurationSourceWarningImported(ConfigurationSourceName!),
                "New" => UiLanguageService.Instance.Texts.ConfigurationSourceWarningNew,
                _ => string.Empty
            };

    /// <summary>
    /// Both parts of each button text are localized, so RefreshLocalizedTextProperties re-raises
    /// these after a language change.
    /// </summary>
    public string ConfigurationWriteButtonText => $"{UiLanguageService.Instance.Texts.ConfigurationWrite} ({UiLanguageService.Instance.Texts.GetWriteModeDisplayText(SelectedConfigurationWriteMode)})";
    public string ConfigurationImportButtonText => $"{UiLanguageService.Instance.Texts.ConfigurationImport} ({UiLanguageService.Instance.Texts.GetImportModeDisplayText(SelectedConfigurationImportMode)})";
    public string ConfigurationModeButtonText => $"{UiLanguageService.Instance.Texts.ConfigurationMode} ({SelectedUdpMode})";
    /// <summary>
    /// Each menu item gets a check mark when its mode is selected; the mode strings are compared
    /// exactly, with case.
    /// </summary>
    public string WriteModeMergeMenuText => SelectedConfigurationWriteMode == "Merge"
        ? $"✓ {UiLanguageService.Instance.Texts.Merge}"
        : UiLanguageService.Instance.Texts.Merge;

    public string WriteModeReplaceMenuText => SelectedConfigurationWriteMode == "Replace"
        ? $"✓ {UiLanguageService.Instance.Texts.Replace}"
        : UiLanguageService.Instance.Texts.Replace;

    public string ImportModeReplaceMenuText => SelectedConfigurationImportMode == "Replace"
        ? $"✓ {UiLanguageService.Instance.Texts.Replace}"
        : UiLanguageService.Instance.Texts.Replace;

    public string ImportModeMergeMenuText => SelectedConfigurationImportMode == "Merge"
        ? $"✓ {UiLanguageService.Instance.Texts.Merge}"
        : UiLanguageService.Instance.Texts.Merge;

    public string UdpModeTcpMenuText => SelectedUdpMode == "TCP"
        ? $"✓ {UiLanguageService.Instance.Texts.Tcp}"
        : UiLanguageService.Instance.Texts.Tcp;

    public string UdpModeUdpMenuText => SelectedUdpMode == "UDP"
        ? $"✓ {UiLanguageService.Instance.Texts.Udp}"
        : UiLanguageService.Instance.Texts.Udp;

    public string UdpModeNoSleepMenuText => SelectedUdpMode == "NoSleep"
        ? $"✓ {UiLanguageService.Instance.Texts.NoSleep}"
        : UiLanguageService.Instance.Texts.NoSleep;

    /// <summary>
    /// Re-raises every property whose text comes from UiLanguageService so bindings pick up the new
    /// language. The connection summary is reset to the disconnected text only when no device is
    /// selected.
    /// </summary>
    private void RefreshLocalizedTextProperties()
    {
        if (SelectedDevice is null)
        {
            ConnectionSummary = UiLanguageService.Instance.Texts.Disconnected;
        }

        // Reloading rebuilds each operation's availability tooltip, so those texts also follow the
        // current language.
        ReloadAdvancedOperations();
        OnPropertyChanged(nameof(SelectedSourceModeDisplayText));
        OnPropertyChanged(nameof(DeviceDebugToggleText));
        OnPropertyChanged(nameof(DebugToggleText));
        OnPropertyChanged(nameof(ConfigurationSourceWarningTooltip));
        OnPropertyChanged(nameof(ConfigurationWriteButtonText));
        OnPropertyChanged(nameof(ConfigurationImportButtonText));
        OnPropertyChanged(nameof(ConfigurationModeButtonText));
        OnPropertyChanged(nameof(WriteModeMergeMenuText));
        OnPropertyChanged(nameof(WriteModeReplaceMenuText));
        OnPropertyChanged(nameof(ImportModeReplaceMenuText));
        OnPropertyChanged(nameof(ImportModeMergeMenuText));
        OnPropertyChanged(nameof(UdpModeTcpMenuText));
        OnPropertyChanged(nameof(UdpModeUdpMenuText));
        OnPropertyChanged(nameof(UdpModeNoSleepMenuText));
        OnPropertyChanged(nameof(AvailableApplicationVersionText));
        OnPropertyChanged(nameof(CurrentCatalogVersionText));
        OnPropertyChanged(nameof(AvailableCatalogVersionText));
        OnPropertyChanged(nameof(ServerTrustedThumbprint));
        OnPropertyChanged(nameof(ConfigurationMetadataSourceText));
        OnPropertyChanged(nameof(ConfigurationWarningsHeaderText));
        // Configuration warnings are rebuilt last, after the header text has been raised.
        RefreshConfigurationWarnings();
    }

    /// <summary>
    /// Uses the installed manifest when a usable installed catalog exists, otherwise the bundled
    /// one. A missing or blank version becomes null, which CurrentCatalogVersionText shows as the
    /// built-in label.
    /// </summary>
    private void RefreshInstalledCatalogVersionState()
    {
        _hasInstalledCatalogPackage = CatalogPackageService.HasUsableInstalledCatalog();
        var manifest = _hasInstalledCatalogPackage
            ? CatalogPackageService.TryReadInstalledManifest()
            : CatalogPackageService.TryReadBundledManifest();

        _currentCatalogVersion = string.IsNullOrWhiteSpace(manifest?.Version)
            ? null
            : manifest!.Version!.Trim();

        OnPropertyChanged(nameof(CurrentCatalogVersionText));
        OnPropertyChanged(nameof(CanClearInstalledCatalog));
        OnPropertyChanged(nameof(ClearInstalledCatalogButtonVisibility));
    }

    private void ReloadAdvancedOperations()
    {
        // Keeps the current selection by name, or falls back to the last remembered name when
        // nothing is selected.
        var selectedName = SelectedAdvancedOperation?.Name ?? _lastSelectedAdvancedOperationName;
        var operations = LoadAdvancedOperations();
        AdvancedOperations.Clear();
        foreach (var operation in operations)
        {
            // Each operation gets its warning tooltip before it is added, so the list never shows
            // an operation without one.
            operation.AvailabilityWarningTooltip = GetAdvancedAvailabilityWarningTooltip(operation);
            AdvancedOperations.Add(operation);
        }

        // Matches names with ordinal comparison, falls back to the first operation, and leaves
        // null when the list is empty.
        SelectedAdvancedOperation = AdvancedOperations.FirstOrDefault(operation => string.Equals(operation.Name, selectedName, StringComparison.Ordinal))
            ?? AdvancedOperations.FirstOrDefault();
    }

    /// <summary>
    /// Does nothing when no name is remembered or when no operation matches, so the existing
    /// selection is kept.
    /// </summary>
    private void ApplyLastSelectedAdvancedOperation()
    {
        if (string.IsNullOrWhiteSpace(_lastSelectedAdvancedOperationName))
        {
            return;
        }

        var operation = AdvancedOperations.FirstOrDefault(item =>
            string.Equals(item.Name, _lastSelectedAdvancedOperationName, StringComparison.Ordinal));
        if (operation is not null)
        {
            SelectedAdvancedOperation = operation;
        }
    }

    private void ReloadDeviceFamilies()
    {
        var previousFamily = SelectedDeviceFamily;
        DeviceFamilies.Clear();
        foreach (var family in _workspaceService.DeviceFamilies)
        {
            DeviceFamilies.Add(family);
        }

        // If the previous family is still listed, the value is unchanged but the list was cleared
        // and refilled, so the property is re-raised for the bindings.
        if (!string.IsNullOrWhiteSpace(previousFamily) && DeviceFamilies.Contains(previousFamily))
        {
            OnPropertyChanged(nameof(SelectedDeviceFamily));
            return;
        }

        // Otherwise the first family is chosen; an empty list leaves SelectedDeviceFamily as it
        // was.
        if (DeviceFamilies.Count > 0)
        {
            SelectedDeviceFamily = DeviceFamilies[0];
        }
    }

    /// <summary>
    /// With no current manifest, the remote one counts as newer only if it has a non-blank version.
    /// Equal versions, ignoring case, are never newer. Otherwise generation times decide when both
    /// parse: current "A" generated before remote "B" gives true, and after gives false despite the
    /// differing versions.
    /// </summary>
    private bool IsRemoteCatalogNewer(CatalogPackageService.CatalogManifest remoteManifest)
    {
        var currentManifest = CatalogPackageService.HasUsableInstalledCatalog()
            ? CatalogPackageService.TryReadInstalledManifest()
            : CatalogPackageService.TryReadBundledManifest();
        if (currentManifest is null)
        {
            return !string.IsNullOrWhiteSpace(remoteManifest.Version);
        }

        if (string.Equals(currentManifest.Version, remoteManifest.Version, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        if (TryParseUtc(currentManifest.GeneratedAtUtc, out var currentGeneratedAt) &&
            TryParseUtc(remoteManifest.GeneratedAtUtc, out var remoteGeneratedAt))
        {
            return remoteGeneratedAt > currentGeneratedAt;
        }

        // Reached only when the versions differ and a timestamp did not parse, so this returns
        // true.
        return !string.Equals(currentManifest.Version, remoteManifest.Version, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// AssumeUniversal treats a timestamp without an offset as UTC; a null or unparsable value
    /// returns false.
    /// </summary>
    private static bool TryParseUtc(string? value, out DateTimeOffset parsed)
    {
        return DateTimeOffset.TryParse(
            value,
            CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal,
            out parsed);
    }

    private static string GetExceptionMessage(Exception ex)
    {
        // Falls back to the exception type name when the message is blank, so a status line never
        // ends up empty.
        return !string.IsNullOrWhiteSpace(ex.Message) ? ex.Message : ex.GetType().Name;
    }

    private static Task RunOnUiThreadAsync(Action action)
    {
        // With no window, no dispatcher, or when already on the UI thread, the action runs inline
        // and the returned task has already completed.
        var dispatcher = App.CurrentWindow?.DispatcherQueue;
        if (dispatcher is null || dispatcher.HasThreadAccess)
        {
            action();
            return Task.CompletedTask;
        }

        // RunContinuationsAsynchronously keeps awaiting code from resuming inside the dispatcher
        // callback that completes the task.
        var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        if (!dispatcher.TryEnqueue(() =>
            {
                try
                {
                    // An exception thrown by the action faults the returned task instead of
                    // escaping on the UI thread.
                    action();
                    completion.SetResult();
                }
                catch (Exception ex)
                {
                    completion.SetException(ex);
                }
            }))
        {
            // If the queue refuses the work, the task faults so callers are not left waiting on a
            // task that never completes.
            completion.SetException(new InvalidOperationException("Failed to dispatch work to the UI thread."));
        }

        return completion.Task;
    }

    public async Task InitializeAsync()
    {
        // Settings loading finishes before the workspace refresh starts.
        await LoadStartupSettingsAsync();
        await RefreshWorkspaceAsync();
    }

    public async Task RefreshWorkspaceAsync()
    {
        // The flag is cleared in finally, so it resets even when the refresh throws or is
        // cancelled.
        IsWorkspaceRefreshing = true;
        try
        {
            await RunBusyAsync(UiLanguageService.Instance.Texts.RefreshingWorkspace, async cancellationToken =>
        {
            // The id and kind are captured before DeviceTree is cleared, because the selected
            // summary object is replaced by the rebuild.
            var previouslySelectedDeviceId = SelectedDevice?.DeviceId;
            var previouslySelectedConnectionKind = SelectedDevice?.ConnectionKind;
            // A local debug session is stopped before discovery whenever the previous selection
            // was a local serial or USB device.
            if (previouslySelectedConnectionKind is ConnectionKind.LocalSerial or ConnectionKind.LocalUsb)
            {
                await _workspaceService.StopLocalDebugSessionAsync(cancellationToken);
            }

            var snapshot = await _workspaceService.DiscoverWorkspaceAsync(
                GetConnectionSettings(),
                EnqueueApplicationLog,
                cancellationToken);
            // The tree is rebuilt from the snapshot rather than merged, so devices no longer
            // discovered disappear.
            DeviceTree.Clear();
            foreach (var item in snapshot.Devices)
            {
                DeviceTree.Add(item);
            }

            if (!string.IsNullOrWhiteSpace(previouslySelectedDeviceId) &&
                previouslySelectedConnectionKind is not null)
            {
                // The lookup needs both the id and the connection kind, so the same id under
                // another connection kind is not restored.
                var restoredDevice = FindDeviceSummary(
                    DeviceTree,
                    previouslySelectedDeviceId!,
                    previouslySelectedConnectionKind.Value);
                if (restoredDevice is not null)
                {
                    SelectedDevice = restoredDevice;
                    var family = _workspaceService.TryGetFamilyLabel(restoredDevice.FamilyCode);
                    if (family is not null)
                    {
                        SelectedDeviceFamily = family;
                    }

                    // The summary is rebuilt from the restored device's connection kind, and any
                    // unknown kind shows the disconnected text.
                    ConnectionSummary = restoredDevice.ConnectionKind switch
                    {
                        ConnectionKind.LocalSerial => UiLanguageService.Instance.Texts.LocalConnectionSummary(restoredDevice.Endpoint),
                        ConnectionKind.LocalUsb => UiLanguageService.Instance.Texts.UsbConnectionSummary,
                        ConnectionKind.RemoteServer => UiLanguageService.Instance.Texts.RemoteConnectionSummary(restoredDevice.Endpoint),
                        _ => UiLanguageService.Instance.Texts.Disconnected
                    };
                    await RefreshLocalDebugSessionAsync();
                }
                else
                {
                    // CancellationToken.None keeps this stop from being skipped when the refresh
                    // token has already been cancelled.
                    await _workspaceService.StopLocalDebugSessionAsync(CancellationToken.None);
                    // The previous device was not found again, so the selection is cleared.
                    await SelectDeviceAsync(null);
                }
            }

            StatusText = UiLanguageService.Instance.Texts.DeviceListRefreshed;
            AppendDebug("Explorer refreshed from real serial ports and remote server discovery.");
        });
        }
        finally
        {
            IsWorkspaceRefreshing = false;
        }
    }
}
