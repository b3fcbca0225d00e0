/*
 * Bridges the desktop screens to the workspace service for remote device work: the configuration
 * repository, configuration history, transmission mode, disconnects, firmware and Dallas uploads,
 * and advanced parameter reads and writes. Most public methods come as overload chains that fill
 * in the currently selected device and device family, then end in one overload that does the real
 * work. Single-device actions either go through RunBusyAsync or set IsBusy and Progress
 * themselves, and they report through StatusText and the debug log. The batch-item methods instead
 * take the device explicitly and throw when they fail, so each device's failure reaches the
 * caller. They report progress only as 0 and then 100, and they return an empty BatchJobResult.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TorveNia.Models;
using TorveNia.Services;
using TorveNia.Views;

namespace TorveNia.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Uses the family currently selected in the view model, so the repository folder depends on
    /// the selection at the moment of the call.
    /// </summary>
    public Task DeleteRepositoryConfigurationAsync(string fileName)
    {
        return DeleteRepositoryConfigurationAsync(fileName, SelectedDeviceFamily);
    }

    public async Task DeleteRepositoryConfigurationAsync(string fileName, string deviceFamily)
    {
        // The device code is worked out before the busy wrapper starts, so a family change while
        // the delete waits cannot redirect it to another repository folder.
        int deviceCode = GetConfigurationRepositoryDeviceCode(deviceFamily);
        await RunBusyAsync(
            $"Deleting configuration {fileName} from repository...",
            async cancellationToken =>
            {
                await _workspaceService.DeleteRepositoryConfigurationAsync(
                    GetConnectionSettings(),
                    deviceCode,
                    fileName,
                    cancellationToken);
                StatusText = UiLanguageService.Instance.Texts.ConfigurationDeletedFromRepository(fileName);
                AppendDebug($"Configuration {fileName} deleted from repository.");
            });
    }

    /// <summary>
    /// Lists configurations for the selected family and passes the caller's token through, so the
    /// listing can be canceled.
    /// </summary>
    public Task<IReadOnlyList<RepositoryConfigurationInfo>> GetRepositoryConfigurationEntriesAsync(
        CancellationToken cancellationToken = default)
    {
        return GetRepositoryConfigurationEntriesAsync(SelectedDeviceFamily, cancellationToken);
    }

    /// <summary>
    /// Not wrapped in RunBusyAsync, so listing does not touch StatusText or the busy state and can
    /// run while the dialog is open.
    /// </summary>
    public Task<IReadOnlyList<RepositoryConfigurationInfo>> GetRepositoryConfigurationEntriesAsync(
        string deviceFamily,
        CancellationToken cancellationToken = default)
    {
        return _workspaceService.GetRepositoryConfigurationsAsync(
            GetConnectionSettings(),
            GetConfigurationRepositoryDeviceCode(deviceFamily),
            cancellationToken);
    }

    /// <summary>
    /// Prefers the device description and falls back to the family name when no device is selected
    /// or the description is blank. The date uses the local clock in year-month-day order, so names
    /// sort by date. The caller is expected to add any extension.
    /// </summary>
    public string GetSuggestedConfigurationExportFileName()
    {
        string deviceName = !string.IsNullOrWhiteSpace(SelectedDevice?.Description)
            ? SelectedDevice.Description
            : SelectedDeviceFamily;
        return $"{SanitizeFileName(deviceName)}_{DateTime.Now:yyyy-MM-dd}";
    }

    public async Task SetConfigurationTransportModeAsync(string mode, string imei)
    {
        // A mode outside UdpModes is ignored without any status message, so callers should offer
        // only the listed modes.
        if (!UdpModes.Contains(mode))
        {
            return;
        }

        // The IMEI must not be null. After trimming, an empty or whitespace-only value stops the
        // call with the ImeiRequired status and no request is sent.
        imei = imei.Trim();
        if (string.IsNullOrWhiteSpace(imei))
        {
            StatusText = UiLanguageService.Instance.Texts.ImeiRequired;
            return;
        }

        await RunBusyAsync(
            $"Changing transmission mode to {mode}...",
            async cancellationToken =>
            {
                await _workspaceService.SetRemoteModeAsync(
                    GetConnectionSettings(),
                    imei,
                    mode,
                    cancellationToken);
                // SelectedUdpMode is updated only after the service call returns. A failed or
                // canceled request therefore leaves the displayed mode unchanged.
                SelectedUdpMode = mode;
                // Shows the device name only when the selected device's IMEI matches the one
                // typed, ignoring case. For example, typing the selected device's IMEI in lower
                // case still shows its name, while any other IMEI is shown as typed.
                string targetName = TryGetSelectedDeviceImei(out string selectedImei)
                    && string.Equals(selectedImei, imei, StringComparison.OrdinalIgnoreCase)
                    && SelectedDevice != null
                    ? SelectedDevice.Name
                    : imei;
                StatusText = UiLanguageService.Instance.Texts.ModeChangedTo(mode, targetName);
                AppendDebug($"Remote transmission mode set to {mode} for {imei}.");
            });
    }

    /// <summary>
    /// Batch form of the mode change. It throws instead of setting a status, so each failing device
    /// is reported to the batch caller, and it targets the DeviceSummary rather than a typed IMEI.
    /// </summary>
    public async Task<BatchJobPanel.BatchJobResult> SetConfigurationTransportModeBatchItemAsync(
        DeviceSummary device,
        string mode,
        CancellationToken cancellationToken,
        IProgress<double> progress)
    {
        if (!UdpModes.Contains(mode))
        {
            throw new InvalidOperationException($"Unsupported mode: {mode}.");
        }

        if (device.ConnectionKind != ConnectionKind.RemoteServer)
        {
            throw new InvalidOperationException(UiLanguageService.Instance.Texts.TransmissionModeOnlyRemote);
        }

        // Only the start and end points are reported. The bar jumps from 0 to 100 with no steps in
        // between, and 100 is never reported when the call throws.
        progress?.Report(0);
        await _workspaceService.SetRemoteModeAsync(
            device,
            GetConnectionSettings(),
            mode,
            cancellationToken);
        progress?.Report(100);
        StatusText = UiLanguageService.Instance.Texts.ModeChangedTo(mode, device.Name);
        AppendDebug($"Remote transmission mode set to {mode} for {device.DeviceId}.");
        return new BatchJobPanel.BatchJobResult();
    }

    /// <summary>
    /// A null selection also lands here, because the null-conditional yields null, which is not
    /// equal to RemoteServer.
    /// </summary>
    public async Task DisconnectRemoteDeviceAsync()
    {
        if (SelectedDevice?.ConnectionKind != ConnectionKind.RemoteServer)
        {
            StatusText = UiLanguageService.Instance.Texts.SelectRemoteDeviceInExplorerFirst;
            return;
        }

        // Captured in a local before the delegate runs, so the command and its messages stay with
        // this device even if the selection changes while the request waits.
        DeviceSummary device = SelectedDevice;
        await RunBusyAsync(
            $"Disconnecting {device.Name}...",
            async cancellationToken =>
            {
                await _workspaceService.DisconnectRemoteDeviceAsync(
                    device,
                    GetConnectionSettings(),
                    cancellationToken);
                StatusText = UiLanguageService.Instance.Texts.DisconnectCommandSent(device.Name);
                AppendDebug($"Disconnect command sent to remote device {device.DeviceId}.");
            });
    }

    /// <summary>
    /// Same as the single-device disconnect, but a non-remote device throws rather than setting a
    /// status. Earlier devices in a batch are not rolled back.
    /// </summary>
    public async Task<BatchJobPanel.BatchJobResult> DisconnectRemoteDeviceBatchItemAsync(
        DeviceSummary device,
        CancellationToken cancellationToken,
        IProgress<double> progress)
    {
        if (device.ConnectionKind != ConnectionKind.RemoteServer)
        {
            throw new InvalidOperationException(UiLanguageService.Instance.Texts.SelectRemoteDeviceInExplorerFirst);
        }

        progress?.Report(0);
        await _workspaceService.DisconnectRemoteDeviceAsync(
            device,
            GetConnectionSettings(),
            cancellationToken);
        progress?.Report(100);
        StatusText = UiLanguageService.Instance.Texts.DisconnectCommandSent(device.Name);
        AppendDebug($"Disconnect command sent to remote device {device.DeviceId}.");
        return new BatchJobPanel.BatchJobResult();
    }

    /// <summary>
    /// Returns an empty string when no IMEI can be taken from the selection, leaving the input box
    /// blank.
    /// </summary>
    public string GetSuggestedConfigurationTransportModeImei()
    {
        return TryGetSelectedDeviceImei(out string imei)
            ? imei
            : string.Empty;
    }

    /// <summary>
    /// Prefills the history search box from the selected device. For Id, a positive DatabaseKey
    /// such as 42 gives "42" using invariant digits; otherwise the DeviceId is used. SerialNumber
    /// uses the serial. Any other kind falls through to the IMEI lookup. A null selection gives an
    /// empty string in every branch, since the lifted comparison with null is false.
    /// </summary>
    public string GetSuggestedConfigurationHistoryIdentifier(ConfigurationHistorySearchKind searchKind)
    {
        return searchKind switch
        {
            ConfigurationHistorySearchKind.Id => SelectedDevice?.DatabaseKey > 0
                ? SelectedDevice.DatabaseKey.ToString(CultureInfo.InvariantCulture)
                : SelectedDevice?.DeviceId ?? string.Empty,
            ConfigurationHistorySearchKind.SerialNumber => SelectedDevice?.SerialNumber ?? string.Empty,
            _ => TryGetSelectedDeviceImei(out string imei)
                ? imei
                : string.Empty
        };
    }

    /// <summary>
    /// Queries the service directly without the busy wrapper, so the history dialog can search
    /// while nothing else is marked busy.
    /// </summary>
    public Task<IReadOnlyList<ConfigurationHistoryEntry>> GetConfigurationHistoryAsync(
        ConfigurationHistorySearchKind searchKind,
        string identifier,
        CancellationToken cancellationToken = default)
    {
        return _workspaceService.GetConfigurationHistoryAsync(
            GetConnectionSettings(),
            searchKind,
            identifier,
            cancellationToken);
    }

    /// <summary>
    /// The caller's token is handed to RunBusyAsync, and the delegate uses the token it receives
    /// from there.
    /// </summary>
    public async Task ImportConfigurationHistoryEntryAsync(
        ConfigurationHistoryEntry entry,
        CancellationToken cancellationToken = default)
    {
        await RunBusyAsync(
            $"Loading historical configuration {entry.Id.ToString(CultureInfo.InvariantCulture)}...",
            async token =>
            {
                IReadOnlyList<ConfigurationRecord> records =
                    await _workspaceService.ReadConfigurationHistoryConfigAsync(
                        GetConnectionSettings(),
                        entry.Id,
                        token);
                // Records are applied before the source is remembered and the status is set. If
                // applying throws, the import is not recorded as the current source.
                ApplyConfigurationRecords(records);
                string sourceName = $"History {entry.LocalTimestamp}";
                RememberImportedConfigurationSource(sourceName);
                StatusText = UiLanguageService.Instance.Texts.ConfigurationImportedFrom(sourceName);
                AppendDebug($"Configuration imported from history {entry.Id.ToString(CultureInfo.InvariantCulture)}.");
            },
            cancellationToken);
    }

    /// <summary>
    /// Overload that uses the selected family. By default skipOlderVersions is true, so the service
    /// may leave out versions older than the device's own.
    /// </summary>
    public async Task<IReadOnlyList<RepositoryConfigurationInfo>> GetRepositoryFirmwareEntriesAsync(
        bool skipOlderVersions = true,
        CancellationToken cancellationToken = default)
    {
        return await GetRepositoryFirmwareEntriesAsync(
            SelectedDeviceFamily,
            skipOlderVersions,
            cancellationToken);
    }

    public async Task<IReadOnlyList<RepositoryConfigurationInfo>> GetRepositoryFirmwareEntriesAsync(
        string deviceFamily,
        bool skipOlderVersions = true,
        CancellationToken cancellationToken = default)
    {
        // The selected device is passed along with the family code, so the service can compare
        // against that device's firmware. The result then goes through
        // DecorateRepositoryFirmwareEntries before it is returned.
        IReadOnlyList<RepositoryConfigurationInfo> entries =
            await _workspaceService.GetRepositoryFirmwarePackagesAsync(
                GetConnectionSettings(),
                SelectedDevice,
                GetFirmwareRepositoryDeviceCode(deviceFamily),
                skipOlderVersions,
                cancellationToken);
        return DecorateRepositoryFirmwareEntries(entries);
    }

    /// <summary>
    /// Filters by package type and resolves the device code without a family argument, unlike the
    /// family overload above.
    /// </summary>
    public async Task<IReadOnlyList<RepositoryConfigurationInfo>> GetRepositoryFirmwareEntriesAsync(
        int packageType,
        bool skipOlderVersions = true,
        CancellationToken cancellationToken = default)
    {
        IReadOnlyList<RepositoryConfigurationInfo> entries =
            await _workspaceService.GetRepositoryFirmwarePackagesAsync(
                GetConnectionSettings(),
                SelectedDevice,
                GetFirmwareRepositoryDeviceCode(),
                skipOlderVersions,
                packageType,
                cancellationToken);
        return DecorateRepositoryFirmwareEntries(entries);
    }

    public async Task<uint?> GetRecentRepositoryFirmwareVersionAsync(
        DeviceSummary device,
        CancellationToken cancellationToken = default)
    {
        // A blank firmware version or the literal "Unknown" gives null straight away, because
        // there is no version to search from.
        if (string.IsNullOrWhiteSpace(device.FirmwareVersion)
            || string.Equals(device.FirmwareVersion, "Unknown", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        IReadOnlyList<RepositoryConfigurationInfo> entries =
            await _workspaceService.GetRecentRepositoryFirmwarePackagesAsync(
                GetConnectionSettings(),
                device.FirmwareVersion,
                cancellationToken);
        // Highest non-null version among the returned packages. For example, 5, null and 7 give 7.
        // An empty list, or one with only nulls, gives null, because Max over nullable values
        // returns null for an empty sequence.
        return entries.Select(static entry => entry.VersionNumber)
            .Where(static version => version.HasValue)
            .Max();
    }

    /// <summary>
    /// True whenever the family cannot be inferred from the device: no selection, a family code of
    /// zero or below, or a blank or "Unknown" firmware version. The user must then pick the family
    /// by hand.
    /// </summary>
    public bool ShouldShowFirmwareRepositoryFamilySelector()
    {
        return SelectedDevice == null
            || SelectedDevice.FamilyCode <= 0
            || string.IsNullOrWhiteSpace(SelectedDevice.FirmwareVersion)
            || string.Equals(SelectedDevice.FirmwareVersion, "Unknown", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns the shared list field itself, not a copy.
    /// </summary>
    public IReadOnlyList<AdvancedOperationDefinition> GetExtensionFirmwareOperations()
    {
        return _extensionFirmwareOperations;
    }

    /// <summary>
    /// Extension packages are looked up under device code 0 and filtered only by the operation's
    /// firmware type, whatever device is selected.
    /// </summary>
    public Task<IReadOnlyList<RepositoryConfigurationInfo>> GetExtensionRepositoryFirmwareEntriesAsync(
        AdvancedOperationDefinition operation,
        CancellationToken cancellationToken = default)
    {
        return _workspaceService.GetRepositoryFirmwarePackagesByDeviceCodeAsync(
            GetConnectionSettings(),
            0,
            operation.RepositoryFirmwareType,
            cancellationToken);
    }

    public async Task<string> GetExtensionFirmwareStatusAsync(
        AdvancedOperationDefinition operation,
        CancellationToken cancellationToken = default)
    {
        // The device checks come before any request. A missing or non-remote device throws rather
        // than setting a status.
        if (SelectedDevice == null)
        {
            throw new InvalidOperationException("Select a device in Device explorer first.");
        }

        if (SelectedDevice.ConnectionKind != ConnectionKind.RemoteServer)
        {
            throw new InvalidOperationException("Available only in remote mode.");
        }

        // Operations that cannot be read, or that have no parameter id, give an empty status
        // string instead of an error.
        if (!operation.SupportsGet || !operation.Pid.HasValue)
        {
            return string.Empty;
        }

        uint[] values = await _workspaceService.GetRemoteParameterValuesAsync(
            SelectedDevice,
            GetConnectionSettings(),
            operation.Pid.Value,
            cancellationToken);
        return BuildAdvancedReadMessage(operation, values);
    }

    /// <summary>
    /// Manages IsBusy and Progress itself instead of using RunBusyAsync, so the caller's progress
    /// sink and token are used directly and errors are passed back to the caller.
    /// </summary>
    public async Task UploadExtensionFirmwareFromRepositoryAsync(
        AdvancedOperationDefinition operation,
        string fileName,
        CancellationToken cancellationToken,
        IProgress<double> progress)
    {
        if (SelectedDevice == null)
        {
            throw new InvalidOperationException("Select a device in Device explorer first.");
        }

        if (SelectedDevice.ConnectionKind != ConnectionKind.RemoteServer)
        {
            throw new InvalidOperationException("Available only in remote mode.");
        }

        // The busy check comes after the device checks, so an invalid call throws without touching
        // the busy state.
        if (IsBusy)
        {
            throw new InvalidOperationException("Another operation is already in progress.");
        }

        DeviceSummary device = SelectedDevice;
        IsBusy = true;
        StatusText = UiLanguageService.Instance.Texts.UploadingFirmwareTo($"{operation.LogLabel} firmware {fileName}", device.Name);
        Progress = 0;
        try
        {
            // With no progress sink supplied, a Progress<double> writes to the Progress property.
            // It posts to the synchronization context captured when it is created.
            IProgress<double> effectiveProgress = progress ?? new Progress<double>(value => Progress = value);
            // Extension packages are kept under device code 0, where the list above found them.
            await _workspaceService.UploadAdvancedFirmwareFromRepositoryAsync(
                device,
                GetConnectionSettings(),
                0,
                fileName,
                operation.RepositoryFirmwareType,
                operation.FirmwarePid,
                operation.FirmwareFlag,
                cancellationToken,
                effectiveProgress);
            Progress = 100;
            AppendAdvancedLog($"{device.Description} {operation.LogLabel}: Firmware uploaded correctly");
            StatusText = UiLanguageService.Instance.Texts.FirmwareUploadedTo($"{operation.LogLabel} firmware {fileName}", device.Name);
            AppendDebug($"Advanced firmware {operation.LogLabel} uploaded to {device.DeviceId}.");
        }
        catch (OperationCanceledException)
        {
            StatusText = UiLanguageService.Instance.Texts.FirmwareUploadCanceled(device.Name);
            AppendDebug($"Advanced firmware {operation.LogLabel} upload canceled for {device.DeviceId}.");
            throw;
        }
        catch (Exception ex)
        {
            // An exception with an empty message is shown by its type name, so the status line is
            // never left blank.
            string message = string.IsNullOrWhiteSpace(ex.Message) ? ex.GetType().Name : ex.Message;
            StatusText = message;
            AppendDebug($"ERROR: {message}");
            throw;
        }
        finally
        {
            // Always clears Progress and IsBusy, so a failed or canceled upload cannot leave the
            // view locked.
            Progress = 0;
            IsBusy = false;
        }
    }

    /// <summary>
    /// Convenience overload with no cancellation. It sends progress updates to the Progress
    /// property.
    /// </summary>
    public async Task UpgradeFirmwareAsync(string fileName)
    {
        IProgress<double> progress = new Progress<double>(value => Progress = value);
        await UpgradeFirmwareAsync(fileName, CancellationToken.None, progress);
    }

    /// <summary>
    /// Targets the selected device and throws when there is none.
    /// </summary>
    public async Task UpgradeFirmwareAsync(
        string fileName,
        CancellationToken cancellationToken,
        IProgress<double> progress)
    {
        if (SelectedDevice == null)
        {
            throw new InvalidOperationException("Select a device in Device explorer first.");
        }

        await UpgradeFirmwareAsync(SelectedDevice, fileName, cancellationToken, progress);
    }

    /// <summary>
    /// Same as above but with an explicit family, which chooses the repository device code.
    /// </summary>
    public async Task UpgradeFirmwareAsync(
        string fileName,
        string deviceFamily,
        CancellationToken cancellationToken,
        IProgress<double> progress)
    {
        if (SelectedDevice == null)
        {
            throw new InvalidOperationException("Select a device in Device explorer first.");
        }

        await UpgradeFirmwareAsync(SelectedDevice, fileName, deviceFamily, cancellationToken, progress);
    }

    /// <summary>
    /// Targets an explicit device but uses the selected family for the repository code.
    /// </summary>
    public async Task UpgradeFirmwareAsync(
        DeviceSummary device,
        string fileName,
        CancellationToken cancellationToken,
        IProgress<double> progress)
    {
        await UpgradeFirmwareAsync(device, fileName, SelectedDeviceFamily, cancellationToken, progress);
    }

    /// <summary>
    /// Final overload that the repository upgrade paths above all reach. The family is turned into
    /// a repository device code when the service is called, not earlier.
    /// </summary>
    public async Task UpgradeFirmwareAsync(
        DeviceSummary device,
        string fileName,
        string deviceFamily,
        CancellationToken cancellationToken,
        IProgress<double> progress)
    {
        if (IsBusy)
        {
            throw new InvalidOperationException("Another operation is already in progress.");
        }

        IsBusy = true;
        StatusText = UiLanguageService.Instance.Texts.UploadingFirmwareTo(fileName, device.Name);
        Progress = 0;
        try
        {
            // A progress sink passed by the caller replaces the default one entirely, so in that
            // case the Progress property only moves at the start, at the end and in the finally
            // reset.
            IProgress<double> effectiveProgress = progress ?? new Progress<double>(value => Progress = value);
            await _workspaceService.UpgradeFirmwareAsync(
                device,
                GetConnectionSettings(),
                GetFirmwareRepositoryDeviceCode(deviceFamily),
                fileName,
                cancellationToken,
                effectiveProgress);
            // Set to 100 just before the finally block puts it back to 0, so the full bar is shown
            // only briefly.
            Progress = 100;
            StatusText = UiLanguageService.Instance.Texts.FirmwareUploadedTo(fileName, device.Name);
            AppendDebug($"Firmware {fileName} uploaded to {device.DeviceId}.");
        }
        catch (OperationCanceledException)
        {
            StatusText = UiLanguageService.Instance.Texts.FirmwareUploadCanceled(device.Name);
            AppendDebug($"Firmware upload canceled for {device.DeviceId}.");
            throw;
        }
        catch (Exception ex)
        {
            string message = string.IsNullOrWhiteSpace(ex.Message) ? ex.GetType().Name : ex.Message;
            StatusText = message;
            AppendDebug($"ERROR: {message}");
            throw;
        }
        finally
        {
            Progress = 0;
            IsBusy = false;
        }
    }

    /// <summary>
    /// Sends no file. It writes the requested version number to the background update parameter,
    /// and the device is expected to fetch that version itself.
    /// </summary>
    public async Task ExecuteFirmwareBackgroundUpgradeAsync(
        string firmwareLabel,
        uint versionNumber,
        CancellationToken cancellationToken)
    {
        if (SelectedDevice == null)
        {
            throw new InvalidOperationException("Select a device in Device explorer first.");
        }

        if (SelectedDevice.ConnectionKind != ConnectionKind.RemoteServer)
        {
            throw new InvalidOperationException("Available only in remote mode.");
        }

        // The operation is found by its display name, ignoring case. If it is renamed or removed
        // from AdvancedOperations, the call fails with the "not available" error.
        AdvancedOperationDefinition operation = AdvancedOperations.FirstOrDefault(
            static item => string.Equals(item.Name, "Firmware background update", StringComparison.OrdinalIgnoreCase));
        if (operation == null || !operation.SupportsSet || !operation.Pid.HasValue)
        {
            throw new InvalidOperationException("Firmware background update operation is not available.");
        }

        // Checks that the device's firmware supports the operation before any write is sent.
        if (!IsAdvancedOperationAvailableForDevice(operation, SelectedDevice))
        {
            throw new InvalidOperationException(UiLanguageService.Instance.Texts.AdvancedOperationNotSupportedForFirmware);
        }

        if (IsBusy)
        {
            throw new InvalidOperationException("Another operation is already in progress.");
        }

        IsBusy = true;
        // The device is taken once, so a selection change during the request neither redirects
        // the messages nor leaves them without a device.
        var device = SelectedDevice;
        StatusText = UiLanguageService.Instance.Texts.UploadingFirmwareBackgroundUpgradeToDevice(firmwareLabel, device.Name);
        // There is no general catch here. Errors other than cancellation reach the caller with the
        // status left at the "uploading" text, and only IsBusy is reset. Progress is never changed
        // by this method.
        try
        {
            // The version is sent as a single-element value array to the operation's parameter id.
            await _workspaceService.SetRemoteParameterAsync(
                device,
                GetConnectionSettings(),
                operation.Pid.Value,
                new[] { versionNumber },
                cancellationToken);
            AppendAdvancedLog($"{device.Description} {BuildAdvancedWriteMessage(operation, new[] { versionNumber })}");
            StatusText = UiLanguageService.Instance.Texts.FirmwareBackgroundUpgradeRequested(firmwareLabel, device.Name);
            AppendDebug($"Background firmware upgrade requested for {device.DeviceId}: {firmwareLabel} ({versionNumber.ToString(CultureInfo.InvariantCulture)}).");
        }
        catch (OperationCanceledException)
        {
            StatusText = UiLanguageService.Instance.Texts.FirmwareBackgroundUpgradeCanceled(device.Name);
            AppendDebug($"Background firmware upgrade canceled for {device.DeviceId}.");
            throw;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Convenience overload for a local file. It cannot be canceled and reports progress to the
    /// Progress property.
    /// </summary>
    public async Task UpgradeFirmwareFromFileAsync(string filePath)
    {
        IProgress<double> progress = new Progress<double>(value => Progress = value);
        await UpgradeFirmwareFromFileAsync(filePath, CancellationToken.None, progress);
    }

    /// <summary>
    /// Uses the selected device and throws when there is none.
    /// </summary>
    public async Task UpgradeFirmwareFromFileAsync(
        string filePath,
        CancellationToken cancellationToken,
        IProgress<double> progress)
    {
        if (SelectedDevice == null)
        {
            throw new InvalidOperationException("Select a device in Device explorer first.");
        }

        await UpgradeFirmwareFromFileAsync(SelectedDevice, filePath, cancellationToken, progress);
    }

    /// <summary>
    /// The full path is passed to the service, while status messages show only the file name.
    /// </summary>
    public async Task UpgradeFirmwareFromFileAsync(
        DeviceSummary device,
        string filePath,
        CancellationToken cancellationToken,
        IProgress<double> progress)
    {
        if (IsBusy)
        {
            throw new InvalidOperationException("Another operation is already in progress.");
        }

        string fileName = Path.GetFileName(filePath);
        IsBusy = true;
        StatusText = UiLanguageService.Instance.Texts.UploadingFirmwareTo(fileName, device.Name);
        Progress = 0;
        try
        {
            IProgress<double> effectiveProgress = progress ?? new Progress<double>(value => Progress = value);
            // The device code is resolved without a family, unlike the repository upgrade, which
            // takes an explicit one.
            await _workspaceService.UpgradeFirmwareFromFileAsync(
                device,
                GetConnectionSettings(),
                GetFirmwareRepositoryDeviceCode(),
                filePath,
                cancellationToken,
                effectiveProgress);
            Progress = 100;
            StatusText = UiLanguageService.Instance.Texts.FirmwareUploadedTo(fileName, device.Name);
            AppendDebug($"Firmware {fileName} uploaded to {device.DeviceId}.");
        }
        catch (OperationCanceledException)
        {
            StatusText = UiLanguageService.Instance.Texts.FirmwareUploadCanceled(device.Name);
            AppendDebug($"Firmware upload canceled for {device.DeviceId}.");
            throw;
        }
        catch (Exception ex)
        {
            string message = string.IsNullOrWhiteSpace(ex.Message) ? ex.GetType().Name : ex.Message;
            StatusText = message;
            AppendDebug($"ERROR: {message}");
            throw;
        }
        finally
        {
            Progress = 0;
            IsBusy = false;
        }
    }

    /// <summary>
    /// Unlike the other convenience overloads, a missing device sets a status message instead of
    /// throwing.
    /// </summary>
    public async Task UploadDallasAsync(string filePath)
    {
        IProgress<double> progress = new Progress<double>(value => Progress = value);
        if (SelectedDevice == null)
        {
            StatusText = UiLanguageService.Instance.Texts.SelectDeviceInExplorerFirst;
            return;
        }

        await UploadDallasAsync(SelectedDevice, filePath, CancellationToken.None, progress);
    }

    /// <summary>
    /// Cancelable form that targets the selected device and throws when there is none.
    /// </summary>
    public async Task UploadDallasAsync(
        string filePath,
        CancellationToken cancellationToken,
        IProgress<double> progress)
    {
        if (SelectedDevice == null)
        {
            throw new InvalidOperationException("Select a device in Device explorer first.");
        }

        await UploadDallasAsync(SelectedDevice, filePath, cancellationToken, progress);
    }

    /// <summary>
    /// Follows the same pattern as the firmware uploads: it refuses to start while busy, resets
    /// Progress and IsBusy in finally, and rethrows after setting the status.
    /// </summary>
    public async Task UploadDallasAsync(
        DeviceSummary device,
        string filePath,
        CancellationToken cancellationToken,
        IProgress<double> progress)
    {
        if (IsBusy)
        {
            throw new InvalidOperationException("Another operation is already in progress.");
        }

        IsBusy = true;
        StatusText = UiLanguageService.Instance.Texts.UploadingDallasTo(Path.GetFileName(filePath), device.Name);
        Progress = 0;
        try
        {
            IProgress<double> effectiveProgress = progress ?? new Progress<double>(value => Progress = value);
            await _workspaceService.UploadDallasAsync(device, GetConnectionSettings(), filePath, cancellationToken, effectiveProgress);
            Progress = 100;
            StatusText = UiLanguageService.Instance.Texts.DallasUploadedTo(Path.GetFileName(filePath), device.Name);
            // The debug line records the full path, while the status line shows only the file
            // name.
            AppendDebug($"Dallas {filePath} uploaded to {device.DeviceId}.");
        }
        catch (OperationCanceledException)
        {
            StatusText = UiLanguageService.Instance.Texts.DallasUploadCanceled(device.Name);
            AppendDebug($"Dallas upload canceled for {device.DeviceId}.");
            throw;
        }
        catch (Exception ex)
        {
            string message = string.IsNullOrWhiteSpace(ex.Message) ? ex.GetType().Name : ex.Message;
            StatusText = message;
            AppendDebug($"ERROR: {message}");
            throw;
        }
        finally
        {
            Progress = 0;
            IsBusy = false;
        }
    }

    /// <summary>
    /// Passes straight through to the service. It does not touch IsBusy, StatusText, Progress or
    /// the debug log, and it passes on a null progress as is, so concurrent batch items do not
    /// fight over shared view state.
    /// </summary>
    public Task UploadDallasBatchItemAsync(
        DeviceSummary device,
        string filePath,
        CancellationToken cancellationToken,
        IProgress<double> progress)
    {
        return _workspaceService.UploadDallasAsync(device, GetConnectionSettings(), filePath, cancellationToken, progress);
    }

    public async Task<BatchJobPanel.BatchJobResult> ExecuteAdvancedBatchSetAsync(
        DeviceSummary device,
        AdvancedOperationDefinition operation,
        string input,
        CancellationToken cancellationToken,
        IProgress<double> progress)
    {
        // Write-only guard: it needs a settable operation with a parameter id before anything is
        // parsed or sent.
        if (!operation.SupportsSet || !operation.Pid.HasValue)
        {
            throw new InvalidOperationException("Can not write this parameter");
        }

        if (!IsAdvancedOperationAvailableForDevice(operation, device))
        {
            throw new InvalidOperationException(UiLanguageService.Instance.Texts.AdvancedOperationNotSupportedForFirmware);
        }

        progress?.Report(0);
        // The input is parsed against the operation's expected value count after progress 0 is
        // reported. A parse failure therefore throws before any write reaches the device.
        uint[] values = ParseAdvancedInputValues(input, operation.InputCount);
        await _workspaceService.SetRemoteParameterAsync(
            device,
            GetConnectionSettings(),
            operation.Pid.Value,
            values,
            cancellationToken);
        progress?.Report(100);
        // The advanced log uses GetAdvancedDeviceLabel, and the debug line lists the written
        // values, comma-separated in invariant format, for example "1,0,250".
        AppendAdvancedLog($"{GetAdvancedDeviceLabel(device)} {BuildAdvancedWriteMessage(operation, values)}");
        StatusText = UiLanguageService.Instance.Texts.AdvancedParameterWritten;
        AppendDebug($"Advanced batch SET {operation.Name} on {device.DeviceId} -> {string.Join(",", values.Select(static value => value.ToString(CultureInfo.InvariantCulture)))}");
        return new BatchJobPanel.BatchJobResult();
    }

    /// <summary>
    /// Read counterpart of the batch set. The values read are formatted once and then used for both
    /// the advanced log and the status flow.
    /// </summary>
    public async Task<BatchJobPanel.BatchJobResult> ExecuteAdvancedBatchGetAsync(
        DeviceSummary device,
        AdvancedOperationDefinition operation,
        CancellationToken cancellationToken,
        IProgress<double> progress)
    {
        if (!operation.SupportsGet || !operation.Pid.HasValue)
        {
            throw new InvalidOperationException("Can not read this parameter.");
        }

        if (!IsAdvancedOperationAvailableForDevice(operation, device))
        {
            throw new InvalidOperationException(UiLanguageService.Instance.Texts.AdvancedOperationNotSupportedForFirmware);
        }

        progress?.Report(0);
        // The parameter is read from the device given, not from the selection, so the batch can
        // run across many devices.
        uint[] values = await _workspaceService.GetRemoteParameterValuesAsync(
            device,
            GetConnectionSettings(),
            operation.Pid.Value,
            cancellationToken);
        progress?.Report(100);
        string message = BuildAdvancedReadMessage(operation, values);
        AppendAdvancedLog($"{GetAdvancedDeviceLabel(device)} {message}");
        StatusText = UiLanguageService.Instance.Texts.AdvancedParameterRead;
        // The raw values are written to the debug log, separate from the formatted message, so
        // what was decoded can be checked against what arrived.
        AppendDebug($"Advanced batch GET {operation.Name} on {device.DeviceId} -> {string.Join(",", values.Select(static value => value.ToString(CultureInfo.InvariantCulture)))}");
        return new BatchJobPanel.BatchJobResult();
    }
}
