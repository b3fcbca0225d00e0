/*
 * Loads configuration, firmware and parameter data for the selected device through the workspace
 * service and turns the returned records into the entry collections the view model exposes. It
 * also imports and exports configuration as XML. Each load method checks SelectedDevice, runs its
 * work inside RunBusyAsync with a progress reporter, and passes the records to an Apply method
 * that clears and refills one collection and resets its selection. Firmware loads also compare
 * versions against a per-device snapshot kept in _lastFirmwareSnapshotDeviceKey and
 * _lastFirmwareSnapshot. They may replace SelectedDevice and its device tree item with a copy that
 * carries an inferred family code and version. XML import and export use the same config element,
 * whose device attribute is a repository device code and whose type attribute is "1".
 */
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using TorveNia.Models;
using TorveNia.Services;

namespace TorveNia.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Without a selected device only the status text changes and no work starts. The fourth
    /// argument to RunBusyAsync is the text from ConfigurationReadCanceled, built with the device
    /// name at the moment of the call.
    /// </summary>
    private async Task LoadConfigurationEntriesAsync(CancellationToken cancellationToken = default)
    {
        if (SelectedDevice is null)
        {
            StatusText = UiLanguageService.Instance.Texts.SelectDeviceInExplorerFirst;
            return;
        }

        // Progress<T> posts each reported value to the synchronization context captured when it is
        // constructed, so the service's reports update the Progress property on that context.
        var progress = new Progress<double>(value => Progress = value);
        await RunBusyAsync(
            UiLanguageService.Instance.Texts.LoadingConfigurationFor(SelectedDevice.Name),
            async token =>
            {
                // Progress is forced to 0 before the service call and to 100 after the records are
                // applied, whatever values the service reported in between.
                Progress = 0;
                var configuration = await _workspaceService.LoadConfigurationAsync(SelectedDevice, GetConnectionSettings(), token, progress);
                ApplyConfigurationRecords(configuration);
                // This runs only after ApplyConfigurationRecords has run. If the service call
                // throws, the existing entries are never cleared and the source is not remembered.
                RememberConfigurationSource(SelectedDevice);
                StatusText = UiLanguageService.Instance.Texts.ConfigurationLoadedFor(SelectedDevice.Name);
                Progress = 100;
                AppendDebug($"Configuration loaded for {SelectedDevice.DeviceId}.");
            },
            cancellationToken,
            UiLanguageService.Instance.Texts.ConfigurationReadCanceled(SelectedDevice.Name));
    }

    private async Task LoadFirmwareEntriesAsync(CancellationToken cancellationToken = default)
    {
        if (SelectedDevice is null)
        {
            StatusText = UiLanguageService.Instance.Texts.SelectDeviceInExplorerFirst;
            return;
        }

        var progress = new Progress<double>(value => Progress = value);
        await RunBusyAsync(
            UiLanguageService.Instance.Texts.LoadingFirmwareFor(SelectedDevice.Name),
            async token =>
            {
                Progress = 0;
                var firmware = await _workspaceService.LoadFirmwareAsync(SelectedDevice, GetConnectionSettings(), token, progress);
                // Order matters here. The records are applied first, then
                // UpdateSelectedDeviceFamilyFromFirmware may replace SelectedDevice and
                // SelectedDeviceFamily, and only then are warnings refreshed, so the refresh sees
                // the updated device and family.
                ApplyFirmwareRecords(firmware);
                UpdateSelectedDeviceFamilyFromFirmware(firmware);
                RefreshConfigurationWarnings();
                // SelectedDevice is read again here after it may have been replaced. The
                // replacement copies Name, so the message still names the same device.
                StatusText = UiLanguageService.Instance.Texts.FirmwareLoadedFor(SelectedDevice.Name);
                Progress = 100;
                AppendDebug($"Firmware loaded for {SelectedDevice.DeviceId}.");
            },
            cancellationToken,
            UiLanguageService.Instance.Texts.FirmwareReadCanceled(SelectedDevice.Name));
    }

    private async Task LoadParameterEntriesAsync(CancellationToken cancellationToken = default)
    {
        if (SelectedDevice is null)
        {
            StatusText = UiLanguageService.Instance.Texts.SelectDeviceInExplorerFirst;
            return;
        }

        var progress = new Progress<double>(value => Progress = value);
        await RunBusyAsync(
            UiLanguageService.Instance.Texts.LoadingParametersFor(SelectedDevice.Name),
            async token =>
            {
                Progress = 0;
                var parameters = await _workspaceService.LoadParametersAsync(SelectedDevice, GetConnectionSettings(), token, progress);
                // ApplyParameterRecords keeps the service's order, unlike the configuration and
                // firmware paths, which sort their records.
                ApplyParameterRecords(parameters);
                StatusText = UiLanguageService.Instance.Texts.ParametersLoadedFor(SelectedDevice.Name);
                Progress = 100;
                AppendDebug($"Parameters loaded for {SelectedDevice.DeviceId}.");
            },
            cancellationToken,
            UiLanguageService.Instance.Texts.ParametersReadCanceled(SelectedDevice.Name));
    }

    /// <summary>
    /// The definition supplies the catalog metadata and existingEntry supplies the device-side
    /// state (OriginalValue, RawData, ExistsOnDevice). Without an existing entry the result counts
    /// as new: OriginalValue is empty, RawData is an empty array and ExistsOnDevice is false. Value
    /// is always the supplied value, so an import can change a value while keeping what the device
    /// last reported.
    /// </summary>
    private ConfigurationEntryViewModel CreateConfigurationEntry(
        ConfigurationDefinition definition,
        string value,
        ConfigurationEntryViewModel? existingEntry = null)
    {
        return new ConfigurationEntryViewModel
        {
            Name = definition.Name,
            Value = value,
            OriginalValue = existingEntry?.OriginalValue ?? string.Empty,
            Notes = definition.Notes,
            DocumentationUrl = definition.DocumentationUrl,
            DefaultValue = definition.DefaultValue,
            Pid = definition.Pid,
            Length = definition.Length,
            Codec = definition.Codec,
            EditorId = definition.EditorId,
            PidSortOrder = definition.PidSortOrder,
            CatalogOrder = definition.CatalogOrder,
            RawData = existingEntry?.RawData ?? Array.Empty<byte>(),
            ExistsOnDevice = existingEntry?.ExistsOnDevice ?? false,
            CanEncode = definition.CanEncode,
            IsImportant = definition.IsImportant,
            IsHidden = definition.IsHidden,
            IsPlainString = definition.IsPlainString,
            Validation = definition.Validation
        };
    }

    /// <summary>
    /// Uses the configuration device code for the current SelectedDeviceFamily.
    /// </summary>
    private XElement? FindConfigurationXmlElement(XDocument document)
    {
        return FindConfigurationXmlElement(document, GetConfigurationRepositoryDeviceCode());
    }

    /// <summary>
    /// Searches the whole document and returns the first config element whose device attribute
    /// converts to deviceCode and whose type attribute is exactly "1". A missing attribute gives
    /// null and never matches. A device attribute that is not an integer makes the int? conversion
    /// throw FormatException.
    /// </summary>
    private static XElement? FindConfigurationXmlElement(XDocument document, int deviceCode)
    {
        return document.Descendants("config")
            .FirstOrDefault(element => (int?)element.Attribute("device") == deviceCode && (string?)element.Attribute("type") == "1");
    }

    private int GetConfigurationRepositoryDeviceCode()
    {
        return GetConfigurationRepositoryDeviceCode(SelectedDeviceFamily);
    }

    /// <summary>
    /// Configuration codes pass null as the family code. The firmware variant below passes the
    /// selected device's FamilyCode together with the same family name.
    /// </summary>
    private int GetConfigurationRepositoryDeviceCode(string deviceFamily)
    {
        return _workspaceService.GetDeviceCode(null, deviceFamily);
    }

    private int GetFirmwareRepositoryDeviceCode()
    {
        return GetFirmwareRepositoryDeviceCode(SelectedDeviceFamily);
    }

    private int GetFirmwareRepositoryDeviceCode(string deviceFamily)
    {
        return _workspaceService.GetDeviceCode(SelectedDevice?.FamilyCode, deviceFamily);
    }

    /// <summary>
    /// Checks, in order, that a device is selected, that it uses LocalSerial, and that an IMEI can
    /// be found. The first check that fails sets errorMessage and returns false. On success imei
    /// holds the value from TryGetSelectedDeviceImei and errorMessage stays null. These messages
    /// are fixed English strings, not UiLanguageService texts.
    /// </summary>
    public bool TryPrepareLocalFirmwareClear(out string imei, out string? errorMessage)
    {
        imei = string.Empty;
        errorMessage = null;

        if (SelectedDevice is null)
        {
            errorMessage = "Select a device in Device explorer first.";
            return false;
        }

        if (SelectedDevice.ConnectionKind != ConnectionKind.LocalSerial)
        {
            errorMessage = "This operation is available only for local serial devices.";
            return false;
        }

        if (!TryGetSelectedDeviceImei(out imei))
        {
            errorMessage = "Read device data first to obtain the IMEI required for this operation.";
            return false;
        }

        return true;
    }

    /// <summary>
    /// Takes the IMEI from an Identifier shaped like "IMEI &lt;value&gt;", with the prefix matched
    /// case-insensitively; for example "imei  12345 " gives "12345". If the prefix is present but
    /// the rest is blank, "unavailable" or "Probe on selection", the method returns false and never
    /// tries the firmware fallback.
    /// </summary>
    private bool TryGetSelectedDeviceImei(out string imei)
    {
        imei = string.Empty;
        if (SelectedDevice is null)
        {
            return false;
        }

        if (!string.IsNullOrWhiteSpace(SelectedDevice.Identifier)
            && SelectedDevice.Identifier.StartsWith("IMEI ", StringComparison.OrdinalIgnoreCase))
        {
            imei = SelectedDevice.Identifier["IMEI ".Length..].Trim();
            return !string.IsNullOrWhiteSpace(imei)
                && !string.Equals(imei, "unavailable", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(imei, "Probe on selection", StringComparison.OrdinalIgnoreCase);
        }

        // The fallback is the trimmed Version of the first firmware entry with Pid 40. It works
        // only after firmware has been loaded, and any non-blank text is accepted as it is.
        var firmwareVersion = FirmwareEntries.FirstOrDefault(entry => entry.Pid == 40)?.Version?.Trim();
        if (!string.IsNullOrWhiteSpace(firmwareVersion))
        {
            imei = firmwareVersion;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Precedence is the trimmed metadata description from an earlier import, then the untrimmed
    /// value of a live entry named exactly "Description", then the selected device's Description,
    /// then an empty string.
    /// </summary>
    private string GetConfigurationDescriptionForXml()
    {
        if (!string.IsNullOrWhiteSpace(ConfigurationMetadataDescription))
        {
            return ConfigurationMetadataDescription.Trim();
        }

        var descriptionEntry = ConfigurationEntries.FirstOrDefault(entry =>
            !entry.IsMarkedForDeletion &&
            string.Equals(entry.Name, "Description", StringComparison.Ordinal));
        return descriptionEntry?.Value ?? SelectedDevice?.Description ?? string.Empty;
    }

    private IReadOnlyList<string> ImportConfigurationDocument(XDocument document, string sourceName)
    {
        return ImportConfigurationDocument(document, sourceName, GetConfigurationRepositoryDeviceCode());
    }

    private IReadOnlyList<string> ImportConfigurationDocument(XDocument document, string sourceName, int deviceCode)
    {
        // When no matching config element exists, the method throws before any entry or state is
        // touched.
        var configElement = FindConfigurationXmlElement(document, deviceCode);
        if (configElement is null)
        {
            throw new InvalidOperationException("The selected XML file does not contain configuration for the current device family.");
        }

        // This is captured before the entries are replaced. Only a Merge import into configuration
        // read from a device keeps the device as the remembered source.
        var shouldPreserveDeviceState =
            SelectedConfigurationImportMode == "Merge" &&
            string.Equals(ConfigurationSourceKind, "Device", StringComparison.Ordinal);
        // A missing description element gives an empty string, which later clears
        // ConfigurationMetadataDescription.
        var metadataDescription = ((string?)configElement.Element("description"))?.Trim() ?? string.Empty;
        var configurationDefinitionsByName = _workspaceService.ConfigurationDefinitions.ToDictionary(
            definition => definition.Name,
            StringComparer.Ordinal);

        // Blank keys are dropped, and so are keys of hidden definitions. Keys with no definition
        // pass this filter and make the later lookup throw. Duplicate keys in the XML make
        // ToDictionary throw ArgumentException before anything changes.
        var importedValues = configElement
            .Elements("record")
            .Select(element => new
            {
                Name = (string?)element.Attribute("key") ?? string.Empty,
                Value = (string?)element.Attribute("value") ?? string.Empty
            })
            .Where(item => !string.IsNullOrWhiteSpace(item.Name))
            .Where(item => !configurationDefinitionsByName.TryGetValue(item.Name, out var definition) || !definition.IsHidden)
            .ToDictionary(
                item => item.Name,
                item => item.Value,
                StringComparer.Ordinal);

        // Outside Merge mode nothing is reported as overwritten.
        var overwrittenNames = Array.Empty<string>();
        if (SelectedConfigurationImportMode == "Merge")
        {
            // Lists live entries whose XML value differs ordinally from the current value, sorted
            // case-insensitively. For example, current Apn=a with XML Apn=b lists Apn, while an
            // identical value is not listed.
            overwrittenNames = ConfigurationEntries
                .Where(entry => !entry.IsMarkedForDeletion)
                .Where(entry => importedValues.TryGetValue(entry.Name, out var importedValue) &&
                                !string.Equals(entry.Value, importedValue, StringComparison.Ordinal))
                .Select(entry => entry.Name)
                .OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
                .ToArray();

            foreach (var entry in ConfigurationEntries.Where(entry => !entry.IsMarkedForDeletion))
            {
                // TryAdd keeps the XML value when both sides have the name, so the XML wins and
                // current entries only fill in names the XML lacks.
                importedValues.TryAdd(entry.Name, entry.Value);
            }
        }

        // Only in Merge mode can existing entries carry OriginalValue, RawData and ExistsOnDevice
        // into the new entries. Otherwise every imported entry starts as new.
        var currentEntriesByName = SelectedConfigurationImportMode == "Merge"
            ? ConfigurationEntries.Where(entry => !entry.IsMarkedForDeletion).ToDictionary(entry => entry.Name, StringComparer.Ordinal)
            : new Dictionary<string, ConfigurationEntryViewModel>();

        // ToList builds every entry first, so an unknown key throws InvalidOperationException
        // while the current collection is still intact.
        var newEntries = importedValues
            .Select(pair =>
            {
                if (!configurationDefinitionsByName.TryGetValue(pair.Key, out var definition))
                {
                    throw new InvalidOperationException($"Unknown configuration parameter in XML: {pair.Key}");
                }

                currentEntriesByName.TryGetValue(pair.Key, out var existingEntry);
                return CreateConfigurationEntry(definition, pair.Value, existingEntry);
            })
            .ToList();

        // The collection is rebuilt from scratch and write exclusions are reset, so any entry
        // absent from importedValues disappears.
        ClearConfigurationEntries();
        ResetExcludedConfigurationWriteEntries();
        foreach (var entry in newEntries)
        {
            InsertConfigurationEntry(entry);
        }
        SelectedConfiguration = ConfigurationEntries.FirstOrDefault(entry => !entry.IsHidden);
        // When device state is preserved, only the warnings are refreshed. Otherwise the source
        // name becomes the remembered configuration source.
        if (shouldPreserveDeviceState)
        {
            RefreshConfigurationWarnings();
        }
        else
        {
            RememberImportedConfigurationSource(sourceName);
        }
        ConfigurationMetadataDescription = metadataDescription;
        StatusText = UiLanguageService.Instance.Texts.ConfigurationImportedFrom(sourceName);
        AppendDebug($"Configuration imported from {sourceName}");
        // Callers receive the names whose values the merge replaced; this is empty for non-Merge
        // imports.
        return overwrittenNames;
    }

    private XDocument BuildConfigurationXmlDocument()
    {
        return BuildConfigurationXmlDocument(GetConfigurationRepositoryDeviceCode());
    }

    /// <summary>
    /// Writes a melmetra root with ver "1" and one config element carrying deviceCode and type "1".
    /// It holds one record per entry not marked for deletion, followed by a description element.
    /// These are the names FindConfigurationXmlElement and ImportConfigurationDocument read, so an
    /// export can be imported again under the same device code.
    /// </summary>
    private XDocument BuildConfigurationXmlDocument(int deviceCode)
    {
        return new XDocument(
            new XElement("melmetra",
                new XAttribute("ver", "1"),
                new XElement("config",
                    new XAttribute("device", deviceCode),
                    new XAttribute("type", "1"),
                    ConfigurationEntries
                        .Where(entry => !entry.IsMarkedForDeletion)
                        .Select(entry => new XElement("record",
                            new XAttribute("key", entry.Name),
                            new XAttribute("value", entry.Value))),
                    new XElement("description", GetConfigurationDescriptionForXml()))));
    }

    /// <summary>
    /// Replaces all entries with device records sorted by CatalogOrder, then by name
    /// case-insensitively. Each record gets OriginalValue equal to Value and ExistsOnDevice set, so
    /// original and current values agree. Metadata and write exclusions are reset first. Selection
    /// moves to the first entry that is not hidden, or to null.
    /// </summary>
    private void ApplyConfigurationRecords(IReadOnlyList<ConfigurationRecord> configuration)
    {
        ClearConfigurationEntries();
        ResetExcludedConfigurationWriteEntries();
        ResetConfigurationMetadata();

        foreach (var item in configuration.OrderBy(item => item.CatalogOrder).ThenBy(item => item.Name, StringComparer.OrdinalIgnoreCase))
        {
            InsertConfigurationEntry(new ConfigurationEntryViewModel
            {
                Name = item.Name,
                Value = item.Value,
                OriginalValue = item.Value,
                Notes = item.Notes,
                DocumentationUrl = item.DocumentationUrl,
                DefaultValue = item.DefaultValue,
                Pid = item.Pid,
                Length = item.Length,
                Codec = item.Codec,
                EditorId = item.EditorId,
                PidSortOrder = item.PidSortOrder,
                CatalogOrder = item.CatalogOrder,
                RawData = item.RawData,
                ExistsOnDevice = true,
                CanEncode = item.CanEncode,
                IsImportant = item.IsImportant,
                IsHidden = item.IsHidden,
                IsPlainString = item.IsPlainString,
                Validation = item.Validation
            });
        }

        SelectedConfiguration = ConfigurationEntries.FirstOrDefault(entry => !entry.IsHidden);
    }

    /// <summary>
    /// Rebuilds the firmware list in CatalogOrder-then-name order and flags records whose version
    /// changed since the last load of the same device.
    /// </summary>
    private void ApplyFirmwareRecords(IReadOnlyList<FirmwareRecord> firmware)
    {
        var currentDeviceKey = GetCurrentFirmwareSnapshotDeviceKey();
        // The stored snapshot is reused only when the device key matches the key saved at the last
        // load. Another device starts from an empty snapshot, so nothing is flagged. With no
        // device selected the key is null, which matches a stored null key.
        var previousSnapshot = string.Equals(_lastFirmwareSnapshotDeviceKey, currentDeviceKey, StringComparison.Ordinal)
            ? _lastFirmwareSnapshot
            : new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var nextSnapshot = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        FirmwareEntries.Clear();
        foreach (var item in firmware.OrderBy(item => item.CatalogOrder).ThenBy(item => item.Name, StringComparer.OrdinalIgnoreCase))
        {
            var snapshotKey = BuildFirmwareSnapshotKey(item);
            var currentVersion = item.Version;
            // If two records share a snapshot key, the later one in sorted order overwrites the
            // earlier version in the new snapshot.
            nextSnapshot[snapshotKey] = currentVersion;

            // A record is flagged only when an earlier version exists under the same key and
            // differs ordinally. For example, "1.2.0" followed by "1.3.0" is flagged with a
            // tooltip built from both, while a record seen for the first time is not flagged.
            var hasChanged = previousSnapshot.TryGetValue(snapshotKey, out var previousVersion) &&
                             !string.Equals(previousVersion, currentVersion, StringComparison.Ordinal);
            FirmwareEntries.Add(new FirmwareEntryViewModel
            {
                Name = item.Name,
                Version = item.Version,
                BuildDate = item.BuildDate,
                Description = item.Description,
                Status = item.Status,
                Pid = item.Pid,
                Length = item.Length,
                RawData = item.RawData,
                HasChanged = hasChanged,
                PreviousVersion = hasChanged ? previousVersion! : string.Empty,
                ChangeTooltip = hasChanged
                    ? UiLanguageService.Instance.Texts.FirmwareChangedTooltip(previousVersion!, currentVersion)
                    : string.Empty
            });
        }

        // The snapshot is replaced on every load, so a flag lasts only until a later load of the
        // same device reports the same version again.
        _lastFirmwareSnapshotDeviceKey = currentDeviceKey;
        _lastFirmwareSnapshot = nextSnapshot;
        SelectedFirmware = FirmwareEntries.FirstOrDefault();
        FirmwareEntriesRevision++;
    }

    /// <summary>
    /// Forgets the snapshot, so the next firmware load flags no changes.
    /// </summary>
    private void ResetFirmwareChangeTracking()
    {
        _lastFirmwareSnapshotDeviceKey = null;
        _lastFirmwareSnapshot = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    }

    private string? GetCurrentFirmwareSnapshotDeviceKey()
    {
        return SelectedDevice is null
            ? null
            : $"{SelectedDevice.ConnectionKind}:{SelectedDevice.DeviceId}";
    }

    /// <summary>
    /// For example, Pid 3, Length 16 and Name "Main" give "3:16:Main". The snapshot dictionaries
    /// compare these keys case-insensitively.
    /// </summary>
    private static string BuildFirmwareSnapshotKey(FirmwareRecord record)
    {
        return $"{record.Pid}:{record.Length}:{record.Name}";
    }

    /// <summary>
    /// Applies only to LocalSerial and LocalUsb devices. It infers the family code from the
    /// firmware records and the firmware version from the record with Pid 1, falling back to the
    /// device's current values, and then swaps in an updated copy of the device.
    /// </summary>
    private void UpdateSelectedDeviceFamilyFromFirmware(IReadOnlyList<FirmwareRecord> firmware)
    {
        var device = SelectedDevice;
        // && binds tighter than ||, so this returns when there is no device, or when the device is
        // neither LocalSerial nor LocalUsb.
        if (device is null || device.ConnectionKind != ConnectionKind.LocalSerial && device.ConnectionKind != ConnectionKind.LocalUsb)
        {
            return;
        }

        var inferredFamilyCode = _workspaceService.InferFamilyCodeFromFirmware(firmware, device.FamilyCode);
        var inferredFirmwareVersion = firmware.FirstOrDefault(item => item.Pid == 1)?.Version ?? device.FirmwareVersion;
        // A version that does not parse as three dot-separated numbers keeps the device's existing
        // VersionNumber.
        var inferredVersionNumber = ParseVersionNumberFromText(inferredFirmwareVersion) ?? device.VersionNumber;
        var currentTimestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);

        // Skips the update only when nothing would change. That includes LastSeen already equal to
        // the current time to the second and Notes already holding the fixed text.
        if (inferredFamilyCode == 0 &&
            inferredFirmwareVersion == device.FirmwareVersion &&
            inferredVersionNumber == device.VersionNumber &&
            device.LastSeen == currentTimestamp &&
            device.Notes == "Double click to read all configuration and parameters.")
        {
            return;
        }

        // A new DeviceSummary is built instead of changing the existing one. LastSeen and Notes
        // are overwritten, and FamilyCode keeps its old value when the inferred code is 0.
        var updatedDevice = new DeviceSummary
        {
            DeviceId = device.DeviceId,
            Name = device.Name,
            Description = device.Description,
            Identifier = device.Identifier,
            FirmwareVersion = inferredFirmwareVersion,
            Endpoint = device.Endpoint,
            LastSeen = currentTimestamp,
            Notes = "Double click to read all configuration and parameters.",
            ConnectionKind = device.ConnectionKind,
            FamilyCode = inferredFamilyCode != 0 ? inferredFamilyCode : device.FamilyCode,
            VersionNumber = inferredVersionNumber,
            DatabaseKey = device.DatabaseKey,
            Ccid = device.Ccid,
            RxData = device.RxData,
            TxData = device.TxData,
            RemoteHost = device.RemoteHost,
            RemotePort = device.RemotePort,
            TimeoutSeconds = device.TimeoutSeconds,
            IsOnline = device.IsOnline
        };

        // SelectedDevice is assigned before the tree is updated. The tree item is then found by
        // DeviceId.
        SelectedDevice = updatedDevice;
        UpdateDeviceTreeDevice(updatedDevice);

        // The label is looked up for the inferred code, and SelectedDeviceFamily changes only when
        // a label comes back.
        var familyLabel = _workspaceService.TryGetFamilyLabel(inferredFamilyCode);
        if (familyLabel is not null)
        {
            SelectedDeviceFamily = familyLabel;
        }
    }

    private static uint? ParseVersionNumberFromText(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        var parts = text.Split('.', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (parts.Length != 3
            || !uint.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var major)
            || !uint.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var minor)
            || !uint.TryParse(parts[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out var build))
        {
            return null;
        }

        return major * 1_000_000 + minor * 1_000 + build;
    }

    /// <summary>
    /// Searches only the groups and their direct children. It replaces the first child whose Device
    /// has the same DeviceId, increments DeviceTreeRevision once and stops. When no child matches,
    /// nothing changes.
    /// </summary>
    private void UpdateDeviceTreeDevice(DeviceSummary updatedDevice)
    {
        for (var groupIndex = 0; groupIndex < DeviceTree.Count; groupIndex++)
        {
            var group = DeviceTree[groupIndex];
            for (var childIndex = 0; childIndex < group.Children.Count; childIndex++)
            {
                var child = group.Children[childIndex];
                if (!string.Equals(child.Device?.DeviceId, updatedDevice.DeviceId, StringComparison.Ordinal))
                {
                    continue;
                }

                group.Children[childIndex] = CloneTreeItemWithUpdatedDevice(child, updatedDevice);
                DeviceTreeRevision++;
                return;
            }
        }
    }

    /// <summary>
    /// The clone keeps the title, subtitle, glyph and the same child items, added by reference.
    /// Only Device points at the updated summary.
    /// </summary>
    private static DeviceTreeItem CloneTreeItemWithUpdatedDevice(DeviceTreeItem source, DeviceSummary updatedDevice)
    {
        var clone = new DeviceTreeItem
        {
            Title = source.Title,
            Subtitle = source.Subtitle,
            Glyph = source.Glyph,
            Device = updatedDevice
        };

        foreach (var child in source.Children)
        {
            clone.Children.Add(child);
        }

        return clone;
    }

    /// <summary>
    /// Selection moves to the first parameter, and ParameterEntriesRevision increments after each
    /// rebuild.
    /// </summary>
    private void ApplyParameterRecords(IReadOnlyList<ParameterRecord> parameters)
    {
        ParameterEntries.Clear();
        foreach (var item in parameters)
        {
            ParameterEntries.Add(new ParameterEntryViewModel
            {
                Name = item.Name,
                Value = item.Value,
                Unit = item.Unit,
                Pid = item.Pid,
                Length = item.Length,
                RawData = item.RawData
            });
        }

        SelectedParameter = ParameterEntries.FirstOrDefault();
        ParameterEntriesRevision++;
    }

    /// <summary>
    /// After a write, turns written entries that were new (not ExistsOnDevice) into committed
    /// copies with OriginalValue equal to Value and ExistsOnDevice set. Entries already on the
    /// device are left unchanged here.
    /// </summary>
    private void CommitWrittenConfigurationEntries(IReadOnlyList<ConfigurationEntryViewModel> writtenEntries)
    {
        // The selection key is taken before any replacement, because the selected object may
        // itself be replaced below.
        var committedSelectionKey = SelectedConfiguration is null
            ? null
            : BuildConfigurationEntryKey(SelectedConfiguration);
        var writtenEntryKeys = writtenEntries
            .Select(BuildConfigurationEntryKey)
            .ToHashSet(StringComparer.Ordinal);
        // With nothing written, the method returns before refreshing warnings.
        if (writtenEntryKeys.Count == 0)
        {
            return;
        }

        for (var index = 0; index < ConfigurationEntries.Count; index++)
        {
            var entry = ConfigurationEntries[index];
            if (entry.ExistsOnDevice || !writtenEntryKeys.Contains(BuildConfigurationEntryKey(entry)))
            {
                continue;
            }

            // The old entry is detached before its clone is attached and stored at the same index,
            // so the list order is kept.
            var committedEntry = CloneConfigurationEntryAsExisting(entry);
            DetachConfigurationEntry(entry);
            AttachConfigurationEntry(committedEntry);
            ConfigurationEntries[index] = committedEntry;
        }

        // Selection is found again by key, which lands on the committed copy. If no entry has that
        // key, the selection becomes null.
        if (committedSelectionKey is not null)
        {
            SelectedConfiguration = ConfigurationEntries.FirstOrDefault(entry =>
                string.Equals(
                    BuildConfigurationEntryKey(entry),
                    committedSelectionKey,
                    StringComparison.Ordinal));
        }

        RefreshConfigurationWarnings();
    }

    /// <summary>
    /// Copies every field but marks the copy as existing on the device and sets OriginalValue to
    /// the current Value, so the two agree.
    /// </summary>
    private static ConfigurationEntryViewModel CloneConfigurationEntryAsExisting(ConfigurationEntryViewModel entry)
    {
        return new ConfigurationEntryViewModel
        {
            Name = entry.Name,
            Value = entry.Value,
            OriginalValue = entry.Value,
            Notes = entry.Notes,
            DocumentationUrl = entry.DocumentationUrl,
            DefaultValue = entry.DefaultValue,
            Pid = entry.Pid,
            Length = entry.Length,
            Codec = entry.Codec,
            EditorId = entry.EditorId,
            PidSortOrder = entry.PidSortOrder,
            CatalogOrder = entry.CatalogOrder,
            RawData = entry.RawData,
            ExistsOnDevice = true,
            CanEncode = entry.CanEncode,
            IsImportant = entry.IsImportant,
            IsHidden = entry.IsHidden,
            IsPlainString = entry.IsPlainString,
            Validation = entry.Validation
        };
    }
}
