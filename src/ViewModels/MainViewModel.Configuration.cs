/*
 * Keeps the device tree, the product catalog and the editable configuration list in step with the
 * connected devices. Writes go through TryPrepareConfigurationWritePlan and then
 * _workspaceService.WriteConfigurationListAsync. Interactive actions run inside RunBusyAsync,
 * while the batch-item variants run directly and let exceptions reach the batch caller.
 * ConfigurationEntries, SelectedDevice, SelectedConfiguration, _lastAddedConfigurationOrder and
 * _excludedConfigurationWriteKeys are shared by these methods. Most steps report through
 * StatusText and AppendDebug.
 */
using System.Collections.Generic;
using TorveNia.Models;
using TorveNia.Services;
using TorveNia.Views;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace TorveNia.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    public async Task RefreshLocalDevicesAsync()
    {
        // A refresh started while another operation holds IsBusy is dropped, not queued, and this
        // method does not set IsBusy itself.
        if (IsBusy)
        {
            return;
        }

        // The id and kind are captured before the tree is replaced, because the selection is later
        // restored by looking these values up in the new tree, not by reusing the old node.
        var previouslySelectedDeviceId = SelectedDevice?.DeviceId;
        var previouslySelectedConnectionKind = SelectedDevice?.ConnectionKind;
        // The local debug session is stopped before discovery only when the current selection is a
        // local serial or USB device; remote selections keep their session.
        if (previouslySelectedConnectionKind is ConnectionKind.LocalSerial or ConnectionKind.LocalUsb)
        {
            await _workspaceService.StopLocalDebugSessionAsync();
        }

        var localRoot = await _workspaceService.DiscoverLocalDevicesAsync(GetConnectionSettings(), CancellationToken.None);
        // The local root is found by its localized label plus its connection kinds. It is replaced
        // in place when present, otherwise inserted at the top so it comes before other roots.
        var localRootIndex = FindDeviceTreeRootIndex(
            UiLanguageService.Instance.Texts.LocalManagement,
            [ConnectionKind.LocalSerial, ConnectionKind.LocalUsb]);
        if (localRootIndex >= 0)
        {
            DeviceTree[localRootIndex] = localRoot;
        }
        else
        {
            DeviceTree.Insert(0, localRoot);
        }

        // Only local selections are restored. A remote selection is left as is, and a local device
        // that disappeared is deselected through SelectDeviceAsync(null), which also resets the
        // connection summary and progress.
        if (previouslySelectedConnectionKind is ConnectionKind.LocalSerial or ConnectionKind.LocalUsb &&
            !string.IsNullOrWhiteSpace(previouslySelectedDeviceId))
        {
            var restoredDevice = FindDeviceSummary(DeviceTree, previouslySelectedDeviceId!, previouslySelectedConnectionKind!.Value);
            if (restoredDevice is not null)
            {
                SelectedDevice = restoredDevice;
                ConnectionSummary = restoredDevice.ConnectionKind == ConnectionKind.LocalUsb
                    ? UiLanguageService.Instance.Texts.UsbConnectionSummary
                    : UiLanguageService.Instance.Texts.LocalConnectionSummary(restoredDevice.Endpoint);
                await RefreshLocalDebugSessionAsync();
            }
            else
            {
                await SelectDeviceAsync(null);
            }
        }

        // Incremented on every refresh that passed the busy check, whether or not a selection was
        // restored.
        DeviceTreeRevision++;
        StatusText = UiLanguageService.Instance.Texts.DeviceListRefreshed;
        AppendDebug("Local devices refreshed from serial ports and USB HID discovery.");
    }

    /// <summary>
    /// Returns null either when the current version was already seen or when no bundled notes exist
    /// for it in the current UI language. Lines the loader logs are routed into the debug output.
    /// </summary>
    public async Task<ApplicationReleaseNotesInfo?> GetCurrentApplicationReleaseNotesAsync(CancellationToken cancellationToken = default)
    {
        if (HasSeenCurrentApplicationVersion)
        {
            return null;
        }

        var lines = await ApplicationUpdateService.GetBundledReleaseNotesAsync(
            ApplicationVersionText,
            UiLanguageService.Instance.CurrentLanguage,
            line => AppendDebug(line),
            cancellationToken).ConfigureAwait(false);

        return lines.Count == 0
            ? null
            : new ApplicationReleaseNotesInfo(ApplicationVersionText, lines);
    }

    public async Task MarkCurrentApplicationVersionAsSeenAsync()
    {
        // Once the version is marked as seen, later calls skip the state save entirely.
        if (HasSeenCurrentApplicationVersion)
        {
            return;
        }

        _lastSeenApplicationVersion = ApplicationVersionText;
        await SaveAppStateAsync();
    }

    public async Task ClearInstalledCatalogAsync(CancellationToken cancellationToken = default)
    {
        // Checked before taking the lock so a click with nothing installed, or while an update
        // runs, returns at once without waiting.
        if (IsCatalogUpdateRunning || !_hasInstalledCatalogPackage)
        {
            return;
        }

        // Acquired before the try block, so the finally only releases a lock that is really held.
        // Cancellation while waiting throws straight out of the method with nothing to undo.
        await _catalogUpdateLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // ConfigureAwait(false) lets later code resume off the UI thread, so every bound
            // property change is marshalled back through RunOnUiThreadAsync.
            await RunOnUiThreadAsync(() =>
            {
                IsCatalogUpdateRunning = true;
                StatusText = UiLanguageService.Instance.Texts.CatalogClearingInstalled;
                AppendDebug("Clearing installed product definitions cache.");
            }).ConfigureAwait(false);

            // The token only stops the delete from starting; an OperationCanceledException from it
            // lands in the catch below and is shown as the status text.
            await Task.Run(CatalogPackageService.ClearInstalledCatalog, cancellationToken).ConfigureAwait(false);

            // After the files are gone the runtime is rebuilt, and the remembered
            // available-version data is reset to NotChecked. AvailableCatalogVersionText is raised
            // by hand because it is derived from those fields.
            await RunOnUiThreadAsync(() =>
            {
                ReloadCatalogRuntime();
                _availableCatalogVersion = null;
                _availableCatalogGeneratedAtUtc = null;
                _catalogVersionAvailabilityState = CatalogVersionAvailabilityState.NotChecked;
                IsCatalogUpdateAvailable = false;
                OnPropertyChanged(nameof(AvailableCatalogVersionText));
                StatusText = UiLanguageService.Instance.Texts.CatalogClearedInstalled;
                AppendDebug("Installed product definitions cache cleared.");
            }).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            var message = GetExceptionMessage(ex);
            await RunOnUiThreadAsync(() =>
            {
                StatusText = message;
                AppendDebug("ERROR: Clearing installed product definitions failed. " + message);
            }).ConfigureAwait(false);
        }
        finally
        {
            // Runs on success and failure alike, clearing the running flag on the UI thread before
            // the lock is released for the next catalog operation.
            await RunOnUiThreadAsync(() =>
            {
                IsCatalogUpdateRunning = false;
            }).ConfigureAwait(false);
            _catalogUpdateLock.Release();
        }
    }

    /// <summary>
    /// The workspace catalogs are reloaded first, and the caches, operation lists, family lists,
    /// version state and family image are then reset or rebuilt from them in this order.
    /// </summary>
    public void ReloadCatalogRuntime()
    {
        _workspaceService.ReloadCatalogs();
        ConfigurationDialogService.ResetCatalogCache();
        ConfigurationParameterNameCatalog.Reset();
        ReloadAdvancedOperations();
        ReloadDeviceFamilies();
        RefreshInstalledCatalogVersionState();
        RefreshSelectedDeviceFamilyImage();
    }

    public Task SelectDeviceAsync(DeviceSummary? device)
    {
        SelectedDevice = device;

        // Deselecting clears the non-configuration entries and the device debug buffer, but leaves
        // the configuration list itself in place.
        if (device is null)
        {
            ClearNonConfigurationEntries();
            ClearDeviceDebugBuffer();
            ConnectionSummary = UiLanguageService.Instance.Texts.Disconnected;
            StatusText = UiLanguageService.Instance.Texts.SelectDeviceNodeToChooseTarget;
            Progress = 0;
            return RefreshLocalDebugSessionAsync();
        }

        // The family is updated only when the catalog knows the device's family code; otherwise
        // the previously selected family stays.
        var catalogFamily = _workspaceService.TryGetFamilyLabel(device.FamilyCode);
        if (catalogFamily is not null)
        {
            SelectedDeviceFamily = catalogFamily;
        }

        ConnectionSummary = device.ConnectionKind switch
        {
            ConnectionKind.LocalSerial => UiLanguageService.Instance.Texts.LocalConnectionSummary(device.Endpoint),
            ConnectionKind.LocalUsb => UiLanguageService.Instance.Texts.UsbConnectionSummary,
            ConnectionKind.RemoteServer => UiLanguageService.Instance.Texts.RemoteConnectionSummary(device.Endpoint),
            _ => UiLanguageService.Instance.Texts.Disconnected
        };
        ClearNonConfigurationEntries();
        ClearDeviceDebugBuffer();

        // Both paths return the debug-session refresh task, so awaiting this method also awaits
        // that refresh.
        return RefreshLocalDebugSessionAsync();
    }

    public IReadOnlyList<ConfigurationAddOptionViewModel> GetConfigurationAddOptions()
    {
        // Entries are keyed by (Pid, Length), so the same PID with a different length counts as a
        // different parameter.
        var presentKeys = ConfigurationEntries
            .Select(entry => (entry.Pid, entry.Length))
            .ToHashSet();

        // Every non-hidden definition is listed, in catalog order and then by name ignoring case.
        // Ones already present stay in the list but with IsAvailable false. For example, with an
        // entry (0x10, 4) present, definition (0x10, 4) is unavailable while (0x10, 2) is still
        // available.
        return _workspaceService.ConfigurationDefinitions
            .Where(definition => !definition.IsHidden)
            .OrderBy(definition => definition.CatalogOrder)
            .ThenBy(definition => definition.Name, StringComparer.OrdinalIgnoreCase)
            .Select(definition => new ConfigurationAddOptionViewModel
            {
                Definition = definition,
                IsAvailable = !presentKeys.Contains((definition.Pid, definition.Length))
            })
            .ToList();
    }

    public ConfigurationAddOptionViewModel? GetSuggestedConfigurationAddOption(IReadOnlyList<ConfigurationAddOptionViewModel> options)
    {
        if (options.Count == 0)
        {
            return null;
        }

        // The suggestion is the first available option after the last added one, wrapping to the
        // first available option. For example, last added order 5 and options ordered 3, 5 and 7
        // with 7 unavailable gives 3. The result is null when nothing is available.
        return options.FirstOrDefault(option => option.IsAvailable && option.CatalogOrder > _lastAddedConfigurationOrder)
               ?? options.FirstOrDefault(option => option.IsAvailable);
    }

    public bool AddConfiguration(ConfigurationAddOptionViewModel option, string value)
    {
        var definition = option.Definition;
        // Uses the same (Pid, Length) key as the add options, so a duplicate is refused with a
        // status message instead of being added twice.
        var exists = ConfigurationEntries.Any(entry => entry.Pid == definition.Pid && entry.Length == definition.Length);
        if (exists)
        {
            StatusText = UiLanguageService.Instance.Texts.AlreadyPresentInConfiguration(definition.Name);
            return false;
        }

        // A blank or whitespace-only value falls back to the catalog default.
        var normalizedValue = string.IsNullOrWhiteSpace(value) ? definition.DefaultValue : value;
        // The entry is staged locally only: no original value, no raw data and ExistsOnDevice
        // false. It reaches the device only through a later write.
        var entry = new ConfigurationEntryViewModel
        {
            Name = definition.Name,
            Value = normalizedValue,
            OriginalValue = string.Empty,
            Notes = definition.Notes,
            DocumentationUrl = definition.DocumentationUrl,
            DefaultValue = definition.DefaultValue,
            Pid = definition.Pid,
            Length = definition.Length,
            Codec = definition.Codec,
            EditorId = definition.EditorId,
            PidSortOrder = definition.PidSortOrder,
            CatalogOrder = definition.CatalogOrder,
            RawData = [],
            ExistsOnDevice = false,
            CanEncode = definition.CanEncode,
            IsImportant = definition.IsImportant,
            IsPlainString = definition.IsPlainString
        };

        InsertConfigurationEntry(entry);

        SelectedConfiguration = entry;
        // Remembered so GetSuggestedConfigurationAddOption proposes the next catalog item after
        // this one.
        _lastAddedConfigurationOrder = definition.CatalogOrder;

        // A source is recorded only when the list has none yet, so adding to an imported or read
        // list keeps its existing source.
        if (string.IsNullOrWhiteSpace(ConfigurationSourceKind))
        {
            RememberNewConfigurationSource();
        }

        StatusText = UiLanguageService.Instance.Texts.AddedLocallyUseWrite(definition.Name);
        return true;
    }

    public Task ClearConfigurationAsync()
    {
        // The list, the excluded-write keys, the selection, the source and the metadata are all
        // reset. Setting _lastAddedConfigurationOrder to -1 makes the next suggestion start from
        // the first available catalog item.
        ClearConfigurationEntries();
        ResetExcludedConfigurationWriteEntries();
        SelectedConfiguration = null;
        _lastAddedConfigurationOrder = -1;
        ResetConfigurationSource();
        ResetConfigurationMetadata();
        StatusText = UiLanguageService.Instance.Texts.ConfigurationListCleared;
        AppendDebug("Configuration list cleared.");
        return Task.CompletedTask;
    }

    public void ExcludeConfigurationEntryFromWrite(ConfigurationEntryViewModel entry)
    {
        // An entry not in the list is ignored, so a repeated exclude does nothing.
        if (!ConfigurationEntries.Contains(entry))
        {
            return;
        }

        // The index is taken before removal so the selection can move to the neighbouring entry.
        var removedIndex = ConfigurationEntries.IndexOf(entry);
        DetachConfigurationEntry(entry);
        ConfigurationEntries.Remove(entry);

        // Only entries that exist on the device are remembered as excluded. A local-only entry is
        // simply dropped, since there is nothing on the device to keep out of the write.
        if (entry.ExistsOnDevice)
        {
            _excludedConfigurationWriteKeys.Add(BuildConfigurationEntryKey(entry));
        }

        if (ReferenceEquals(SelectedConfiguration, entry))
        {
            // The selection moves to the entry that slid into the removed slot, or to the new last
            // entry. For example, removing index 2 of three entries leaves two, and Math.Min(2, 1)
            // selects index 1.
            SelectedConfiguration = ConfigurationEntries.Count == 0
                ? null
                : ConfigurationEntries.ElementAtOrDefault(Math.Min(removedIndex, ConfigurationEntries.Count - 1));
        }

        StatusText = UiLanguageService.Instance.Texts.ParameterExcludedFromWrite(entry.Name);
        AppendDebug($"Parameter {entry.Name} excluded from current write.");
        RefreshConfigurationWarnings();
    }

    public async Task ReadConfigurationAsync(CancellationToken cancellationToken = default)
    {
        await LoadConfigurationEntriesAsync(cancellationToken);
    }

    public async Task WriteConfigurationAsync(CancellationToken cancellationToken = default)
    {
        // With no selected device the write returns silently.
        if (SelectedDevice is null)
        {
            return;
        }

        if (!TryPrepareConfigurationWritePlan(out var targetEntries, out var stagedOnlyRemovals, out _))
        {
            return;
        }

        await RunBusyAsync(
            UiLanguageService.Instance.Texts.WritingConfigurationFor(
                UiLanguageService.Instance.Texts.GetWriteModeDisplayText(SelectedConfigurationWriteMode),
                SelectedDevice.Name),
            // The save applies the write mode (Replace also deletes what the device holds beyond the
            // list) and commits the written entries only after the device call returns, so a failed
            // or cancelled write leaves them still pending.
            token => SaveConfigurationChangesAsync(targetEntries, stagedOnlyRemovals, token),
            cancellationToken,
            UiLanguageService.Instance.Texts.ConfigurationWriteCanceled(SelectedDevice.Name));
    }

    public async Task<BatchJobPanel.BatchJobResult> WriteConfigurationBatchItemAsync(
        DeviceSummary device,
        CancellationToken cancellationToken,
        IProgress<double>? progress)
    {
        if (!TryPrepareConfigurationWritePlan(
                out _,
                out var stagedOnlyRemovals,
                out var entriesToWrite))
        {
            // A failed plan becomes an exception carrying the current status text, so the batch
            // runner records it as this device's failure.
            throw new InvalidOperationException(StatusText);
        }

        progress?.Report(0);
        // Marked entries are grouped by (Pid, Length), and only the one with the lowest
        // CatalogOrder is kept per key. For example, two marked entries with orders 4 and 9 for
        // the same key give a single delete record with order 4.
        var deleteRecords = ConfigurationEntries
            .Where(x => x.IsMarkedForDeletion)
            .Select(ToConfigurationRecord)
            .GroupBy(x => (x.Pid, x.Length))
            .Select(group => group.OrderBy(x => x.CatalogOrder).First())
            .ToList();
        var updateRecords = entriesToWrite
            .Select(entry => (ToConfigurationRecord(entry), entry.Value))
            .ToList();

        await _workspaceService.WriteConfigurationListAsync(
            device,
            deleteRecords,
            updateRecords,
            GetConnectionSettings(),
            cancellationToken);

        // Progress is reported only as 0 and 100 around the single device call.
        progress?.Report(100);
        foreach (var deleted in deleteRecords)
        {
            AppendDebug($"Deleted configuration {deleted.Name} on {device.DeviceId}.");
        }

        foreach (var entry in entriesToWrite)
        {
            AppendDebug($"Wrote configuration {entry.Name} = {entry.Value} on {device.DeviceId}.");
        }

        foreach (var entry in stagedOnlyRemovals)
        {
            AppendDebug($"Discarded local-only staged parameter {entry.Name} for batch write.");
        }

        // The entries are committed only after the device call returns. An exception from the
        // write skips this, leaving them pending for a retry. The status always names Merge mode,
        // whatever mode is selected.
        CommitWrittenConfigurationEntries(entriesToWrite);
        StatusText = UiLanguageService.Instance.Texts.ConfigurationWrittenFor(
            device.Name,
            UiLanguageService.Instance.Texts.GetWriteModeDisplayText("Merge"));
        return new BatchJobPanel.BatchJobResult();
    }

    public async Task RestartDeviceAsync(CancellationToken cancellationToken = default)
    {
        if (SelectedDevice is null)
        {
            return;
        }

        // The restart is a write of the catalog definition with PID 0xFFFE at its default value. A
        // catalog without it throws here, before any busy state begins.
        var restartDefinition = _workspaceService.ConfigurationDefinitions.FirstOrDefault(definition => definition.Pid == 0xFFFE)
            ?? throw new InvalidOperationException("Restart configuration definition (PID 0xFFFE) was not found.");
        var restartEntry = CreateConfigurationEntry(
            restartDefinition,
            restartDefinition.DefaultValue);

        await RunBusyAsync(
            UiLanguageService.Instance.Texts.RestartingDevice(SelectedDevice.Name),
            async token =>
            {
                Progress = 0;
                // The restart is sent as a single update with no deletions, and the configuration
                // list is not touched.
                await _workspaceService.WriteConfigurationListAsync(
                    SelectedDevice,
                    [],
                    [(ToConfigurationRecord(restartEntry), restartEntry.Value)],
                    GetConnectionSettings(),
                    token);
                Progress = 100;
                StatusText = UiLanguageService.Instance.Texts.RestartCommandSent(SelectedDevice.Name);
                AppendDebug($"Restart command sent to {SelectedDevice.DeviceId} using PID 0xFFFE.");
            },
            cancellationToken);
    }

    public async Task<BatchJobPanel.BatchJobResult> RestartDeviceBatchItemAsync(
        DeviceSummary device,
        CancellationToken cancellationToken,
        IProgress<double>? progress)
    {
        // Same restart write as RestartDeviceAsync but without RunBusyAsync, so a missing
        // definition or a failed write propagates to the batch caller.
        var restartDefinition = _workspaceService.ConfigurationDefinitions.FirstOrDefault(definition => definition.Pid == 0xFFFE)
            ?? throw new InvalidOperationException("Restart configuration definition (PID 0xFFFE) was not found.");
        var restartEntry = CreateConfigurationEntry(
            restartDefinition,
            restartDefinition.DefaultValue);

        progress?.Report(0);
        await _workspaceService.WriteConfigurationListAsync(
            device,
            [],
            [(ToConfigurationRecord(restartEntry), restartEntry.Value)],
            GetConnectionSettings(),
            cancellationToken);
        progress?.Report(100);

        StatusText = UiLanguageService.Instance.Texts.RestartCommandSent(device.Name);
        AppendDebug($"Restart command sent to {device.DeviceId} using PID 0xFFFE.");
        return new BatchJobPanel.BatchJobResult();
    }

    public Task<IReadOnlyList<string>> ImportConfigurationAsync(string filePath)
    {
        // The method is not async, so a load or parse error from XDocument.Load is thrown directly
        // to the caller instead of inside the returned task.
        var document = XDocument.Load(filePath);
        // Only the file name is passed on as the import source label, and the list
        // ImportConfigurationDocument returns is handed back unchanged.
        return Task.FromResult(ImportConfigurationDocument(document, Path.GetFileName(filePath)));
    }

    public async Task ExportConfigurationAsync(string filePath)
    {
        var document = BuildConfigurationXmlDocument();
        // A bare file name has no directory part, so its full path gives the current directory to
        // CreateDirectory.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(filePath)) ?? ".");
        // XDocument.ToString writes the indented document without an XML declaration.
        await File.WriteAllTextAsync(filePath, document.ToString());
        StatusText = UiLanguageService.Instance.Texts.ConfigurationExportedTo(Path.GetFileName(filePath));
        AppendDebug($"Configuration exported to {filePath}");
    }

    public void SetConfigurationWriteMode(string mode)
    {
        // "Insert" is accepted as an alias for "Merge". Any mode outside ConfigurationWriteModes
        // is ignored silently, leaving the previous mode and status.
        var normalizedMode = string.Equals(mode, "Insert", StringComparison.Ordinal)
            ? "Merge"
            : mode;
        if (ConfigurationWriteModes.Contains(normalizedMode))
        {
            SelectedConfigurationWriteMode = normalizedMode;
            StatusText = UiLanguageService.Instance.Texts.ConfigurationWriteModeSetTo(UiLanguageService.Instance.Texts.GetWriteModeDisplayText(normalizedMode));
        }
    }

    public void SetConfigurationImportMode(string mode)
    {
        // Import modes get no aliasing, and an unknown mode is ignored in the same way.
        if (ConfigurationImportModes.Contains(mode))
        {
            SelectedConfigurationImportMode = mode;
            StatusText = UiLanguageService.Instance.Texts.ConfigurationImportModeSetTo(UiLanguageService.Instance.Texts.GetWriteModeDisplayText(mode));
        }
    }

    public Task<IReadOnlyList<string>> ImportConfigurationFromRepositoryAsync(string fileName)
    {
        // Defaults to the currently selected device family for the repository location.
        return ImportConfigurationFromRepositoryAsync(fileName, SelectedDeviceFamily);
    }

    public async Task<IReadOnlyList<string>> ImportConfigurationFromRepositoryAsync(string fileName, string deviceFamily)
    {
        // Starts empty and is replaced only once the repository document has been read and
        // imported inside the busy action.
        IReadOnlyList<string> overwrittenParameters = Array.Empty<string>();
        // The family is resolved to its repository device code before the busy operation starts.
        var deviceCode = GetConfigurationRepositoryDeviceCode(deviceFamily);
        await RunBusyAsync(
            UiLanguageService.Instance.Texts.ImportingConfigurationFromRepository(fileName),
            async cancellationToken =>
            {
                var document = await _workspaceService.ReadRepositoryConfigurationAsync(GetConnectionSettings(), deviceCode, fileName, cancellationToken);
                overwrittenParameters = ImportConfigurationDocument(document, fileName, deviceCode);
            });
        return overwrittenParameters;
    }

    public Task ExportConfigurationToRepositoryAsync(string fileName)
    {
        return ExportConfigurationToRepositoryAsync(fileName, SelectedDeviceFamily);
    }

    public async Task ExportConfigurationToRepositoryAsync(string fileName, string deviceFamily)
    {
        // The name is normalized once, so the repository request and the status text use the same
        // file name.
        var normalizedFileName = EnsureXmlExtension(fileName);
        var deviceCode = GetConfigurationRepositoryDeviceCode(deviceFamily);
        await RunBusyAsync(
            $"Exporting configuration to repository as {normalizedFileName}...",
            async cancellationToken =>
            {
                // The XML is built inside the busy action with the device code, so it reflects the
                // list at the moment of the write.
                await _workspaceService.WriteRepositoryConfigurationAsync(GetConnectionSettings(), deviceCode, normalizedFileName, BuildConfigurationXmlDocument(deviceCode), cancellationToken);
                StatusText = UiLanguageService.Instance.Texts.ConfigurationExportedToRepositoryAs(normalizedFileName);
                AppendDebug($"Configuration exported to repository as {normalizedFileName}");
            });
    }
}
