/*
 * Routes device work (discovery, loading records, configuration writes and deletes, remote
 * parameters, firmware and Dallas uploads) to one of three transports picked by the device's
 * ConnectionKind: a local serial client, a local USB HID client, or text commands sent through the
 * remote client. Local calls open a client per call, except that a debug session held under
 * _localDeviceLock is reused for USB and is closed and reopened around serial calls on its port.
 * Remote calls send a header line such as "writecfg" followed by "item: pid,length,hex" lines, and
 * parse "item: " lines from the reply. Raw blocks become typed records through the catalog
 * service, and a lazily loaded device.json maps versions and labels to family codes.
 */
using System.IO;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Xml.Linq;
using TorveNia.Models;

namespace TorveNia.Services;

/// <summary>
/// Each instance owns its own transport clients, device catalog and resume state. Only the local
/// debug-session fields are read and written under _localDeviceLock; the catalog Lazy, the logging
/// delegates and the resume state are plain fields with no locking.
/// </summary>
public sealed class MelmetraManagerService
{
    /// <summary>
    /// Turns raw protocol blocks into configuration, firmware and parameter records, encodes
    /// configuration values for writes and supplies configuration definitions; ReloadCatalogs asks
    /// it to reload.
    /// </summary>
    private readonly DelphiCatalogService _catalog = new();
    private readonly MelmetraRemoteClient _remoteClient = new();
    private readonly MelmetraRepositoryClient _repositoryClient = new();
    /// <summary>
    /// Not read until DeviceFamilies or a family or code lookup first touches Value. ReloadCatalogs
    /// swaps in a fresh Lazy, so the next access reads device.json again.
    /// </summary>
    private Lazy<DeviceCatalogData> _deviceCatalog = CreateDeviceCatalogLoader();
    /// <summary>
    /// The three logging hooks set by ConfigureLogging; each may be null. The application log is
    /// passed to remote calls only while the level-two predicate returns true at the moment of the
    /// call.
    /// </summary>
    private Action<string>? _applicationLog;
    private Func<bool>? _isLevelTwoEnabled;
    private Action<string>? _deviceDebugLog;
    /// <summary>
    /// Admits one holder at a time and guards the debug-session fields below. It is released before
    /// a serial operation runs, but it stays held while an action runs on the shared USB debug
    /// client.
    /// </summary>
    private readonly SemaphoreSlim _localDeviceLock = new(1, 1);
    /// <summary>
    /// At most one of the two debug clients is set at a time, because every start path stops the
    /// current session before it opens another. The port name, device ID and baud rate describe
    /// whichever client is open and are cleared along with it.
    /// </summary>
    private MelmetraSerialClient? _localDebugClient;
    private MelmetraUsbHidClient? _localUsbDebugClient;
    private string? _localDebugPortName;
    private string? _localUsbDebugDeviceId;
    /// <summary>
    /// Zero whenever no serial debug session is open; it is compared with settings.BaudRate to
    /// decide whether an open session can be kept.
    /// </summary>
    private int _localDebugBaudRate;
    /// <summary>
    /// A single slot: starting a remote firmware upload for a different device, transport or file
    /// replaces it, so only the most recent upload can be resumed. It lives in memory only.
    /// </summary>
    private FirmwareUploadResumeState? _lastFirmwareUploadResumeState;

    /// <summary>
    /// Three views of the same parsed device.json entries: lookup by numeric code, lookup by exact
    /// case-sensitive label, and the labels in file order for display.
    /// </summary>
    private sealed record DeviceCatalogData(
        Dictionary<int, DeviceCatalogDefinition> ByCode,
        Dictionary<string, DeviceCatalogDefinition> ByLabel,
        IReadOnlyList<string> Labels);

    /// <summary>
    /// Shape of one JSON entry. Property names match case-insensitively through DeviceJsonOptions,
    /// and Image may be missing.
    /// </summary>
    private sealed record DeviceCatalogEntry(string Label, int Code, string? Image);

    /// <summary>
    /// Catalog entry after loading, with a missing image turned into an empty string.
    /// </summary>
    private sealed record DeviceCatalogDefinition(int Code, string Label, string Image);

    /// <summary>
    /// Identifies an interrupted remote firmware upload. LastPosition is the 1-based index of the
    /// last record in the last batch the server accepted, so it is always 0 or a multiple of 8.
    /// TotalRecords is the count of 256-byte records in the image.
    /// </summary>
    private sealed record FirmwareUploadResumeState(
        string DeviceId,
        ConnectionKind ConnectionKind,
        string FileKey,
        int LastPosition,
        int TotalRecords);

    /// <summary>
    /// Percent is on the same scale as upload progress, which reaches 100 only after the closing
    /// checksum command.
    /// </summary>
    public sealed record FirmwareUploadResumeInfo(int LastPosition, int TotalRecords, int Percent);

    private static readonly JsonSerializerOptions DeviceJsonOptions = new()
    {
        PropertyNameCaseInsensitive = true
    };

    public IReadOnlyList<string> SourceModes { get; } =
    [
        "Repository",
        "Local"
    ];

    public IReadOnlyList<string> BaudRates { get; } =
    [
        "9600",
        "230400"
    ];

    /// <summary>
    /// Touching this forces the device catalog to load, so a missing or broken device.json throws
    /// InvalidOperationException here.
    /// </summary>
    public IReadOnlyList<string> DeviceFamilies => _deviceCatalog.Value.Labels;

    /// <summary>
    /// These strings are exactly the modes SetRemoteModeAsync accepts; any other text makes it
    /// throw.
    /// </summary>
    public IReadOnlyList<string> UdpModes { get; } =
    [
        "TCP",
        "UDP",
        "NoSleep"
    ];

    /// <summary>
    /// Delegated on every access, so it reflects the catalog service's state after ReloadCatalogs.
    /// </summary>
    public IReadOnlyList<ConfigurationDefinition> ConfigurationDefinitions => _catalog.GetConfigurationDefinitions();

    public void ReloadCatalogs()
    {
        _catalog.ReloadCatalog();
        // Replacing the Lazy also drops a load exception that the old one cached, so a corrected
        // device.json is picked up without a restart.
        _deviceCatalog = CreateDeviceCatalogLoader();
    }

    public void ConfigureLogging(Action<string>? applicationLog, Func<bool>? isLevelTwoEnabled, Action<string>? deviceDebugLog)
    {
        _applicationLog = applicationLog;
        _isLevelTwoEnabled = isLevelTwoEnabled;
        // Serial clients read this field through a lambda on every line, so a change here reaches
        // clients that are already open. The USB debug client is given the delegate value current
        // at the moment it connects.
        _deviceDebugLog = deviceDebugLog;
        // The repository client gets the application log and the level-two predicate, but not the
        // device debug log.
        _repositoryClient.ConfigureLogging(applicationLog, isLevelTwoEnabled);
    }

    /// <summary>
    /// Opens, keeps or closes the single local debug session to match the given device. The lock is
    /// held for the whole decision and any connect, so the fields never describe a half-open
    /// session.
    /// </summary>
    public async Task StartLocalDebugSessionAsync(
        DeviceSummary device,
        ConnectionSettings settings,
        CancellationToken cancellationToken = default)
    {
        await _localDeviceLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // A null device or any non-local transport means no debug session should exist, so the
            // current one is closed.
            if (device is null || device.ConnectionKind is not (ConnectionKind.LocalSerial or ConnectionKind.LocalUsb))
            {
                await StopLocalDebugSessionCoreAsync().ConfigureAwait(false);
                return;
            }

            // Same serial port, compared case-insensitively, at the same baud rate: the open
            // client is kept. A different baud rate on the same port falls through and reopens the
            // port.
            if (device.ConnectionKind == ConnectionKind.LocalSerial &&
                _localDebugClient is not null &&
                string.Equals(_localDebugPortName, device.DeviceId, StringComparison.OrdinalIgnoreCase) &&
                _localDebugBaudRate == settings.BaudRate)
            {
                return;
            }

            // USB sessions are matched on device ID alone; the baud rate in settings does not
            // apply to USB.
            if (device.ConnectionKind == ConnectionKind.LocalUsb &&
                _localUsbDebugClient is not null &&
                string.Equals(_localUsbDebugDeviceId, device.DeviceId, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // Closing first keeps at most one client open and frees the port before a new client
            // on the same port is created. If the USB connect below throws, the fields stay
            // cleared and no session remains.
            await StopLocalDebugSessionCoreAsync().ConfigureAwait(false);
            if (device.ConnectionKind == ConnectionKind.LocalSerial)
            {
                _localDebugClient = CreateSerialClient(device, settings);
                _localDebugPortName = device.DeviceId;
                _localDebugBaudRate = settings.BaudRate;
                return;
            }

            _localUsbDebugClient = await MelmetraUsbHidClient.ConnectAsync(_deviceDebugLog, cancellationToken).ConfigureAwait(false);
            _localUsbDebugDeviceId = device.DeviceId;
        }
        finally
        {
            _localDeviceLock.Release();
        }
    }

    /// <summary>
    /// Takes the lock so that the close cannot overlap a start, or a local operation that is
    /// swapping the session.
    /// </summary>
    public async Task StopLocalDebugSessionAsync(CancellationToken cancellationToken = default)
    {
        await _localDeviceLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await StopLocalDebugSessionCoreAsync().ConfigureAwait(false);
        }
        finally
        {
            _localDeviceLock.Release();
        }
    }

    /// <summary>
    /// Builds the device tree roots: local ports and USB first, then the devices listed by the
    /// remote server. Remote errors other than a certificate-trust request are logged and leave the
    /// remote node with no children.
    /// </summary>
    public async Task<WorkspaceSnapshot> DiscoverWorkspaceAsync(
        ConnectionSettings settings,
        Action<string>? log,
        CancellationToken cancellationToken)
    {
        // This call is outside the try below, so a failure listing local ports or probing USB ends
        // the whole discovery.
        var localRoot = await DiscoverLocalDevicesAsync(settings, cancellationToken).ConfigureAwait(false);

        var remoteRoot = new DeviceTreeItem
        {
            Title = UiLanguageService.Instance.Texts.RemoteManagement,
            Subtitle = UiLanguageService.Instance.Texts.RemoteManagementSubtitle,
            Glyph = "\uE774"
        };

        try
        {
            var remote = await GetRemoteDevicesAsync(settings, cancellationToken).ConfigureAwait(false);
            foreach (var device in remote)
            {
                remoteRoot.Children.Add(new DeviceTreeItem
                {
                    Title = device.Description,
                    Subtitle = device.DeviceId,
                    Glyph = "\uF22C",
                    Device = device
                });
            }
        }
        catch (ServerCertificateTrustRequiredException)
        {
            // Rethrown unchanged. This catch must stay above the general one below, which would
            // otherwise turn it into a log line.
            throw;
        }
        catch (Exception ex)
        {
            // Only the message is logged, and only when a log delegate was given.
            log?.Invoke($"Remote discovery skipped: {ex.Message}");
        }

        // Configuration, firmware and parameter lists are empty here; they are filled only when a
        // device session is loaded.
        return new WorkspaceSnapshot
        {
            Devices = [localRoot, remoteRoot],
            Configuration = [],
            Firmware = [],
            Parameters = []
        };
    }

    /// <summary>
    /// Lists placeholders without talking to any device: one node per serial port name reported by
    /// the system, and one USB node when a HID device is present. FamilyCode stays 0 until a
    /// session load infers it from the firmware.
    /// </summary>
    public async Task<DeviceTreeItem> DiscoverLocalDevicesAsync(
        ConnectionSettings settings,
        CancellationToken cancellationToken)
    {
        var localRoot = new DeviceTreeItem
        {
            Title = UiLanguageService.Instance.Texts.LocalManagement,
            Subtitle = UiLanguageService.Instance.Texts.LocalManagementSubtitle,
            Glyph = "\uE80F"
        };

        // DeviceId and Endpoint are the port name itself; the serial helpers later open the port
        // by DeviceId.
        foreach (var port in MelmetraSerialClient.GetPortNames())
        {
            localRoot.Children.Add(new DeviceTreeItem
            {
                Title = port,
                Subtitle = UiLanguageService.Instance.Texts.LocalSerialSubtitle(settings.BaudRate),
                Glyph = "\uECF0",
                Device = new DeviceSummary
                {
                    DeviceId = port,
                    Name = port,
                    Description = UiLanguageService.Instance.Texts.LocalSerialDescription,
                    Identifier = UiLanguageService.Instance.Texts.ProbeOnSelection,
                    FirmwareVersion = "Unknown",
                    Endpoint = port,
                    LastSeen = UiLanguageService.Instance.Texts.Available,
                    Notes = UiLanguageService.Instance.Texts.DoubleClickHintLocal,
                    ConnectionKind = ConnectionKind.LocalSerial,
                    FamilyCode = 0,
                    IsOnline = true
                }
            });
        }

        // Only one USB entry is added, with the fixed ID "USB", because the probe answers only
        // whether a device is present.
        if (await MelmetraUsbHidClient.IsDeviceAvailableAsync(cancellationToken).ConfigureAwait(false))
        {
            localRoot.Children.Add(new DeviceTreeItem
            {
                Title = "USB",
                Subtitle = UiLanguageService.Instance.Texts.UsbHidSubtitle,
                Glyph = "\uE88E",
                Device = new DeviceSummary
                {
                    DeviceId = "USB",
                    Name = "USB",
                    Description = UiLanguageService.Instance.Texts.LocalUsbDescription,
                    Identifier = UiLanguageService.Instance.Texts.ProbeOnSelection,
                    FirmwareVersion = "Unknown",
                    Endpoint = "USB HID",
                    LastSeen = UiLanguageService.Instance.Texts.Available,
                    Notes = UiLanguageService.Instance.Texts.DoubleClickHintLocal,
                    ConnectionKind = ConnectionKind.LocalUsb,
                    FamilyCode = 0,
                    IsOnline = true
                }
            });
        }

        return localRoot;
    }

    /// <summary>
    /// Dispatches on ConnectionKind. An unknown kind yields a snapshot with the device unchanged
    /// and empty lists rather than an error.
    /// </summary>
    public async Task<DeviceSessionSnapshot> LoadDeviceSessionAsync(
        DeviceSummary device,
        ConnectionSettings settings,
        CancellationToken cancellationToken)
    {
        return device.ConnectionKind switch
        {
            ConnectionKind.LocalSerial => await LoadLocalSessionAsync(device, settings, cancellationToken).ConfigureAwait(false),
            ConnectionKind.LocalUsb => await LoadLocalUsbSessionAsync(device, settings, cancellationToken).ConfigureAwait(false),
            ConnectionKind.RemoteServer => await LoadRemoteSessionAsync(device, settings, cancellationToken).ConfigureAwait(false),
            _ => new DeviceSessionSnapshot
            {
                Device = device,
                Configuration = [],
                Firmware = [],
                Parameters = []
            }
        };
    }

    public async Task<IReadOnlyList<ConfigurationRecord>> LoadConfigurationAsync(
        DeviceSummary device,
        ConnectionSettings settings,
        CancellationToken cancellationToken,
        IProgress<double>? progress = null)
    {
        // Same dispatch as LoadDeviceSessionAsync, but for configuration only; unknown transports
        // return an empty list, and progress is forwarded to the transport's reader.
        return device.ConnectionKind switch
        {
            ConnectionKind.LocalSerial => await LoadLocalConfigurationAsync(device, settings, cancellationToken, progress).ConfigureAwait(false),
            ConnectionKind.LocalUsb => await LoadLocalUsbConfigurationAsync(device, settings, cancellationToken, progress).ConfigureAwait(false),
            ConnectionKind.RemoteServer => await LoadRemoteConfigurationAsync(device, settings, cancellationToken, progress).ConfigureAwait(false),
            _ => []
        };
    }

    public async Task<IReadOnlyList<FirmwareRecord>> LoadFirmwareAsync(
        DeviceSummary device,
        ConnectionSettings settings,
        CancellationToken cancellationToken,
        IProgress<double>? progress = null)
    {
        // Unknown transports return an empty list. For remote devices whose version does not pass
        // UseRemoteStatusForFirmware, the list is a summary built from the device record.
        return device.ConnectionKind switch
        {
            ConnectionKind.LocalSerial => await LoadLocalFirmwareAsync(device, settings, cancellationToken, progress).ConfigureAwait(false),
            ConnectionKind.LocalUsb => await LoadLocalUsbFirmwareAsync(device, settings, cancellationToken, progress).ConfigureAwait(false),
            ConnectionKind.RemoteServer => await LoadRemoteFirmwareAsync(device, settings, cancellationToken, progress).ConfigureAwait(false),
            _ => []
        };
    }

    public async Task<IReadOnlyList<ParameterRecord>> LoadParametersAsync(
        DeviceSummary device,
        ConnectionSettings settings,
        CancellationToken cancellationToken,
        IProgress<double>? progress = null)
    {
        // Unknown transports return an empty list rather than throwing.
        return device.ConnectionKind switch
        {
            ConnectionKind.LocalSerial => await LoadLocalParametersAsync(device, settings, cancellationToken, progress).ConfigureAwait(false),
            ConnectionKind.LocalUsb => await LoadLocalUsbParametersAsync(device, settings, cancellationToken, progress).ConfigureAwait(false),
            ConnectionKind.RemoteServer => await LoadRemoteParametersAsync(device, settings, cancellationToken, progress).ConfigureAwait(false),
            _ => []
        };
    }

    /// <summary>
    /// Writes one configuration value. The catalog encodes the value before any transport is
    /// touched, so an invalid value throws InvalidOperationException with the catalog's message and
    /// nothing is sent.
    /// </summary>
    public async Task WriteConfigurationAsync(
        DeviceSummary device,
        ConfigurationRecord record,
        string value,
        ConnectionSettings settings,
        CancellationToken cancellationToken)
    {
        if (!_catalog.TryEncodeConfiguration(record, value, out var payload, out var error))
        {
            throw new InvalidOperationException(error);
        }

        switch (device.ConnectionKind)
        {
            case ConnectionKind.LocalSerial:
                await ExecuteWithLocalSerialClientAsync(
                    device,
                    settings,
                    client => client.WriteConfigurationAsync(record.Pid, payload, cancellationToken),
                    cancellationToken).ConfigureAwait(false);
                break;
            case ConnectionKind.LocalUsb:
                await ExecuteWithLocalUsbClientAsync(
                    client => client.WriteConfigurationAsync(record.Pid, payload, cancellationToken),
                    cancellationToken).ConfigureAwait(false);
                break;
            case ConnectionKind.RemoteServer:
            {
                // Remote write: a header announcing one item for this IMEI, then the item as PID,
                // byte length and uppercase hex. For PID 258 with payload {0x01, 0x00} the item
                // line is "item: 258,2,0100".
                var commands = new[]
                {
                    $"writecfg {device.DeviceId},1",
                    $"item: {record.Pid},{payload.Length},{Convert.ToHexString(payload)}"
                };

                await ExecuteRemoteAsync(settings, commands, cancellationToken).ConfigureAwait(false);
                break;
            }
            default:
                throw new InvalidOperationException("This transport does not support configuration writes.");
        }
    }

    /// <summary>
    /// Applies deletes before writes. Local transports do it one record at a time, each through its
    /// own client call, so a failure part way leaves the earlier changes applied; remote devices
    /// get one writecfg command carrying everything.
    /// </summary>
    public async Task WriteConfigurationListAsync(
        DeviceSummary device,
        IReadOnlyList<ConfigurationRecord> deleteRecords,
        IReadOnlyList<(ConfigurationRecord Record, string Value)> writeRecords,
        ConnectionSettings settings,
        CancellationToken cancellationToken)
    {
        switch (device.ConnectionKind)
        {
            case ConnectionKind.LocalSerial:
            case ConnectionKind.LocalUsb:
                foreach (var record in deleteRecords)
                {
                    await DeleteConfigurationAsync(device, record, settings, cancellationToken).ConfigureAwait(false);
                }

                foreach (var item in writeRecords)
                {
                    await WriteConfigurationAsync(device, item.Record, item.Value, settings, cancellationToken).ConfigureAwait(false);
                }

                break;
            case ConnectionKind.RemoteServer:
                await WriteRemoteConfigurationListAsync(device, deleteRecords, writeRecords, settings, cancellationToken).ConfigureAwait(false);
                break;
            default:
                throw new InvalidOperationException("This transport does not support configuration writes.");
        }
    }

    /// <summary>
    /// Deletes one configuration entry, identified by both PID and length, on the selected
    /// transport.
    /// </summary>
    public async Task DeleteConfigurationAsync(
        DeviceSummary device,
        ConfigurationRecord record,
        ConnectionSettings settings,
        CancellationToken cancellationToken)
    {
        switch (device.ConnectionKind)
        {
            case ConnectionKind.LocalSerial:
                await ExecuteWithLocalSerialClientAsync(
                    device,
                    settings,
                    client => client.DeleteConfigurationAsync(record.Pid, record.Length, cancellationToken),
                    cancellationToken).ConfigureAwait(false);
                break;
            case ConnectionKind.LocalUsb:
                await ExecuteWithLocalUsbClientAsync(
                    client => client.DeleteConfigurationAsync(record.Pid, record.Length, cancellationToken),
                    cancellationToken).ConfigureAwait(false);
                break;
            case ConnectionKind.RemoteServer:
            {
                // Remote delete payload: the PID and then the length, each as a little-endian
                // 16-bit value. PID 258 with length 8 gives bytes 02 01 08 00, sent as "item:
                // 65535,4,02010800".
                var payload = new byte[]
                {
                    (byte)(record.Pid & 0xFF),
                    (byte)(record.Pid >> 8),
                    (byte)(record.Length & 0xFF),
                    (byte)(record.Length >> 8)
                };

                var commands = new[]
                {
                    $"writecfg {device.DeviceId},1",
                    $"item: 65535,4,{Convert.ToHexString(payload)}"
                };

                await ExecuteRemoteAsync(settings, commands, cancellationToken).ConfigureAwait(false);
                break;
            }
            default:
                throw new InvalidOperationException("This transport does not support configuration delete.");
        }
    }

    /// <summary>
    /// One configuration value read from the device, found by its PID and length.
    /// </summary>
    public async Task<byte[]> ReadConfigurationEntryValueAsync(
        (DeviceSummary Device, ConnectionSettings Settings)? source,
        ushort pid,
        ushort length,
        CancellationToken cancellationToken)
    {
        var (device, settings) = source ?? throw new InvalidOperationException("No device is selected.");
        // Reads the whole configuration list from the device on every call, so each lookup costs a
        // full configuration read.
        var configuration = await LoadConfigurationAsync(device, settings, cancellationToken).ConfigureAwait(false);
        // An entry must match both PID and length. A missing entry, or one whose RawData is null,
        // ends in the same exception.
        return configuration.FirstOrDefault(record => record.Pid == pid && record.Length == length)?.RawData
            ?? throw new InvalidOperationException($"The device holds no configuration {pid},{length}.");
    }

    /// <summary>
    /// The catalog name of a configuration, or its PID when the catalog has none.
    /// </summary>
    public string GetConfigurationParameterName(ushort pid, ushort length)
    {
        // A definition must match both PID and length; otherwise the name falls back to, for
        // example, "PID 12" for PID 12.
        return ConfigurationDefinitions.FirstOrDefault(definition => definition.Pid == pid && definition.Length == length)?.Name
            ?? $"PID {pid}";
    }

    /// <summary>
    /// Formats the four values from GetRemoteParameterValuesAsync with invariant culture, joined by
    /// commas, for example "1,0,0,250".
    /// </summary>
    public async Task<string> GetRemoteParameterAsync(
        DeviceSummary device,
        ConnectionSettings settings,
        uint pid,
        CancellationToken cancellationToken)
    {
        var values = await GetRemoteParameterValuesAsync(device, settings, pid, cancellationToken).ConfigureAwait(false);
        return string.Join(",", values.Select(value => value.ToString(CultureInfo.InvariantCulture)));
    }

    public async Task<uint[]> GetRemoteParameterValuesAsync(
        DeviceSummary device,
        ConnectionSettings settings,
        uint pid,
        CancellationToken cancellationToken)
    {
        // Throws before any network call when the device is not a remote-server device.
        EnsureRemote(device);
        var response = await ExecuteRemoteAsync(
                settings,
                [$"getparam {device.DeviceId},{pid}"],
                cancellationToken)
            .ConfigureAwait(false);

        // The parameter is expected on the second response line, in the form "item:
        // pid,v1,v2,v3,v4"; anything else throws.
        if (response.Count < 2 || !response[1].StartsWith("item: ", StringComparison.Ordinal))
        {
            throw new InvalidOperationException("Unexpected remote parameter response.");
        }

        // Fields are trimmed. More than five fields are tolerated, and the extra ones are ignored.
        var parts = response[1][6..].Split(',', StringSplitOptions.TrimEntries);
        if (parts.Length < 5)
        {
            throw new InvalidOperationException("Unexpected remote parameter response.");
        }

        // The echoed PID must match the one requested. Value fields that are not numeric become 0
        // through ParseUInt rather than failing.
        if (ParseUInt(parts[0]) != pid)
        {
            throw new InvalidOperationException("Unexpected remote parameter response.");
        }

        return
        [
            ParseUInt(parts[1]),
            ParseUInt(parts[2]),
            ParseUInt(parts[3]),
            ParseUInt(parts[4])
        ];
    }

    public async Task SetRemoteParameterAsync(
        DeviceSummary device,
        ConnectionSettings settings,
        uint pid,
        IReadOnlyList<uint> values,
        CancellationToken cancellationToken)
    {
        EnsureRemote(device);
        // Always sends exactly four values: shorter lists are padded with zeros and longer ones
        // are cut, so {5, 7} becomes 5,7,0,0.
        var normalized = values.Take(4).Concat(Enumerable.Repeat(0u, 4)).Take(4).ToArray();
        await ExecuteRemoteAsync(
                settings,
                [$"setparam {device.DeviceId},{pid},{normalized[0]},{normalized[1]},{normalized[2]},{normalized[3]}"],
                cancellationToken)
            .ConfigureAwait(false);
    }

    public async Task DisconnectRemoteDeviceAsync(
        DeviceSummary device,
        ConnectionSettings settings,
        CancellationToken cancellationToken)
    {
        EnsureRemote(device);
        var response = await ExecuteRemoteAsync(
                settings,
                [$"disconnect {device.DeviceId}"],
                cancellationToken)
            .ConfigureAwait(false);

        // Success requires a line equal to "done", ignoring case; the command returning without an
        // exception is not enough.
        if (!response.Any(line => string.Equals(line, "done", StringComparison.OrdinalIgnoreCase)))
        {
            throw new InvalidOperationException("Remote server did not confirm disconnect.");
        }
    }

    /// <summary>
    /// This and the repository methods that follow forward unchanged to the repository client,
    /// apart from the history read, which decodes its text into records.
    /// </summary>
    public Task<IReadOnlyList<RepositoryConfigurationInfo>> GetRepositoryConfigurationsAsync(
        ConnectionSettings settings,
        int deviceCode,
        CancellationToken cancellationToken)
    {
        return _repositoryClient.ListConfigurationsAsync(settings, deviceCode, cancellationToken);
    }

    public Task<XDocument> ReadRepositoryConfigurationAsync(
        ConnectionSettings settings,
        int deviceCode,
        string fileName,
        CancellationToken cancellationToken)
    {
        return _repositoryClient.ReadConfigurationAsync(settings, deviceCode, fileName, cancellationToken);
    }

    public Task WriteRepositoryConfigurationAsync(
        ConnectionSettings settings,
        int deviceCode,
        string fileName,
        XDocument document,
        CancellationToken cancellationToken)
    {
        return _repositoryClient.WriteConfigurationAsync(settings, deviceCode, fileName, document, cancellationToken);
    }

    public Task DeleteRepositoryConfigurationAsync(
        ConnectionSettings settings,
        int deviceCode,
        string fileName,
        CancellationToken cancellationToken)
    {
        return _repositoryClient.DeleteConfigurationAsync(settings, deviceCode, fileName, cancellationToken);
    }

    public Task<IReadOnlyList<ConfigurationHistoryEntry>> GetConfigurationHistoryAsync(
        ConnectionSettings settings,
        ConfigurationHistorySearchKind searchKind,
        string identifier,
        CancellationToken cancellationToken)
    {
        return _repositoryClient.ListConfigurationHistoryAsync(settings, searchKind, identifier, cancellationToken);
    }

    public async Task<IReadOnlyList<ConfigurationRecord>> ReadConfigurationHistoryConfigAsync(
        ConnectionSettings settings,
        int configId,
        CancellationToken cancellationToken)
    {
        var raw = await _repositoryClient.ReadConfigurationHistoryConfigAsync(settings, configId, cancellationToken).ConfigureAwait(false);
        // The stored history is text of "pid,length,hex" lines, each optionally prefixed by "item:
        // ". An unreadable hex field, or text with no usable line, throws with the given message.
        var blocks = ParseProtocolDataBlocks(raw, "Historical configuration contains invalid data.");
        return _catalog.CreateConfigurationRecords(blocks);
    }

    /// <summary>
    /// This overload passes packageType through; the next one leaves the package type to the
    /// repository client. Both send the device's family code and firmware version when a device is
    /// given, and null for both when it is not.
    /// </summary>
    public Task<IReadOnlyList<RepositoryConfigurationInfo>> GetRepositoryFirmwarePackagesAsync(
        ConnectionSettings settings,
        DeviceSummary? device,
        int fallbackDeviceCode,
        bool skipOlderVersions,
        int packageType,
        CancellationToken cancellationToken)
    {
        return _repositoryClient.ListFirmwareAsync(
            settings,
            device?.FamilyCode,
            device?.FirmwareVersion,
            fallbackDeviceCode,
            skipOlderVersions,
            packageType,
            cancellationToken);
    }

    public Task<IReadOnlyList<RepositoryConfigurationInfo>> GetRepositoryFirmwarePackagesAsync(
        ConnectionSettings settings,
        DeviceSummary? device,
        int fallbackDeviceCode,
        bool skipOlderVersions,
        CancellationToken cancellationToken)
    {
        return _repositoryClient.ListFirmwareAsync(
            settings,
            device?.FamilyCode,
            device?.FirmwareVersion,
            fallbackDeviceCode,
            skipOlderVersions,
            cancellationToken);
    }

    public Task<IReadOnlyList<RepositoryConfigurationInfo>> GetRecentRepositoryFirmwarePackagesAsync(
        ConnectionSettings settings,
        string firmwareVersion,
        CancellationToken cancellationToken)
    {
        return _repositoryClient.ListRecentFirmwareAsync(settings, firmwareVersion, cancellationToken);
    }

    public Task<IReadOnlyList<RepositoryConfigurationInfo>> GetRepositoryFirmwarePackagesByDeviceCodeAsync(
        ConnectionSettings settings,
        int deviceCode,
        int packageType,
        CancellationToken cancellationToken)
    {
        return _repositoryClient.ListFirmwareForDeviceAsync(settings, deviceCode, packageType, cancellationToken);
    }

    /// <summary>
    /// Uses the version of the firmware record with PID 1. For "6.10.154" the number is 6010154 and
    /// the candidate family is 6, which is returned only if the device catalog has code 6;
    /// otherwise fallbackFamilyCode is returned.
    /// </summary>
    public int InferFamilyCodeFromFirmware(
        IReadOnlyList<FirmwareRecord> firmware,
        int fallbackFamilyCode = 0)
    {
        var versionNumber = ExtractVersionNumber(firmware);
        var inferredFamilyCode = GetFamilyCodeFromVersion(versionNumber);
        return inferredFamilyCode == 0 ? fallbackFamilyCode : inferredFamilyCode;
    }

    /// <summary>
    /// Null when the code is not in the device catalog.
    /// </summary>
    public string? TryGetFamilyLabel(int familyCode)
    {
        return _deviceCatalog.Value.ByCode.TryGetValue(familyCode, out var definition)
            ? definition.Label
            : null;
    }

    /// <summary>
    /// Null when the code is unknown, when the entry has no image, or when no candidate file
    /// exists.
    /// </summary>
    public Uri? TryGetFamilyImageUri(int familyCode)
    {
        if (!_deviceCatalog.Value.ByCode.TryGetValue(familyCode, out var definition))
        {
            return null;
        }

        return TryResolveFamilyImageUri(definition.Image);
    }

    /// <summary>
    /// Turns a catalog image path into a URI. Text that already parses as an absolute URI is
    /// returned as is, without checking that it exists. Other paths are tried against the catalog
    /// folder, and the first file that exists wins.
    /// </summary>
    private static Uri? TryResolveFamilyImageUri(string? imagePath)
    {
        if (string.IsNullOrWhiteSpace(imagePath))
        {
            return null;
        }

        if (Uri.TryCreate(imagePath, UriKind.Absolute, out var absoluteUri))
        {
            return absoluteUri;
        }

        var catalogRootPath = CatalogPathProvider.GetCatalogRootPath();
        // Both slash styles become the platform separator, so one catalog works on any OS and the
        // prefix test below matches either form.
        var normalizedImagePath = imagePath
            .Replace('/', Path.DirectorySeparatorChar)
            .Replace('\\', Path.DirectorySeparatorChar);

        var candidatePaths = new List<string>
        {
            Path.GetFullPath(Path.Combine(catalogRootPath, normalizedImagePath))
        };

        // Paths written with a leading Catalog folder get two extra tries. With root R and
        // "Catalog/img/a.png", the candidates are R/Catalog/img/a.png, then R/img/a.png, then the
        // parent of R joined with Catalog/img/a.png.
        var catalogPrefix = $"Catalog{Path.DirectorySeparatorChar}";
        if (normalizedImagePath.StartsWith(catalogPrefix, StringComparison.OrdinalIgnoreCase))
        {
            var trimmedRelativePath = normalizedImagePath[catalogPrefix.Length..];
            candidatePaths.Add(Path.GetFullPath(Path.Combine(catalogRootPath, trimmedRelativePath)));

            var parentPath = Directory.GetParent(catalogRootPath)?.FullName;
            if (!string.IsNullOrWhiteSpace(parentPath))
            {
                candidatePaths.Add(Path.GetFullPath(Path.Combine(parentPath, normalizedImagePath)));
            }
        }

        // File.Exists is checked in candidate order, and the result is a file URI built from the
        // full path.
        var existingPath = candidatePaths.FirstOrDefault(File.Exists);
        return existingPath is null ? null : new Uri(existingPath);
    }

    /// <summary>
    /// The family code is the millions part of the version number: 6010154 / 1000000 = 6. It is
    /// returned only when the device catalog knows that code; otherwise the result is 0, which
    /// callers treat as unknown.
    /// </summary>
    public int GetFamilyCodeFromVersion(uint versionNumber)
    {
        var familyCodeFromVersion = (int)(versionNumber / 1000000);
        return _deviceCatalog.Value.ByCode.TryGetValue(familyCodeFromVersion, out var definition)
            ? definition.Code
            : 0;
    }

    /// <summary>
    /// Prefers a positive family code known to the catalog, then an exact case-sensitive match on
    /// the label, and returns 6 when neither matches.
    /// </summary>
    public int GetDeviceCode(int? familyCode, string fallbackLabel)
    {
        if (familyCode is > 0 && _deviceCatalog.Value.ByCode.TryGetValue(familyCode.Value, out var definitionByCode))
        {
            return definitionByCode.Code;
        }

        return _deviceCatalog.Value.ByLabel.TryGetValue(fallbackLabel, out var definitionByLabel)
            ? definitionByLabel.Code
            : 6;
    }

    /// <summary>
    /// Reports a resumable upload only when the remembered state has this device ID (exact match),
    /// the same transport and the same file key (case-insensitive), and at least one batch was
    /// confirmed.
    /// </summary>
    public FirmwareUploadResumeInfo? GetPendingFirmwareResumeInfo(DeviceSummary device, string fileKey)
    {
        if (device is null || string.IsNullOrWhiteSpace(fileKey))
        {
            return null;
        }

        var state = _lastFirmwareUploadResumeState;
        if (state is null || state.LastPosition <= 0)
        {
            return null;
        }

        if (!string.Equals(state.DeviceId, device.DeviceId, StringComparison.Ordinal) ||
            state.ConnectionKind != device.ConnectionKind ||
            !string.Equals(state.FileKey, fileKey, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        // Same formula as the progress reported during an upload, where the closing checksum step
        // takes the extra slot. LastPosition 40 of 99 records gives 40 * 100 / 100 = 40 percent; a
        // TotalRecords of zero gives 0.
        var percent = state.TotalRecords <= 0
            ? 0
            : (int)Math.Round(state.LastPosition * 100.0 / (state.TotalRecords + 1), MidpointRounding.AwayFromZero);
        return new FirmwareUploadResumeInfo(state.LastPosition, state.TotalRecords, Math.Clamp(percent, 0, 100));
    }

    /// <summary>
    /// Downloads a repository package, extracts the package-type 1 entry for deviceCode and writes
    /// it over the device's transport. Remote uploads use "repo:" plus the file name as the resume
    /// key, so a retry of the same repository file can resume.
    /// </summary>
    public async Task UpgradeFirmwareAsync(
        DeviceSummary device,
        ConnectionSettings settings,
        int deviceCode,
        string fileName,
        CancellationToken cancellationToken,
        IProgress<double>? progress = null)
    {
        var document = await _repositoryClient.ReadFirmwareAsync(settings, deviceCode, fileName, cancellationToken).ConfigureAwait(false);
        var firmware = ParseRepositoryFirmware(document, deviceCode, 1);

        switch (device.ConnectionKind)
        {
            case ConnectionKind.LocalSerial:
                await ExecuteWithLocalSerialClientAsync(
                    device,
                    settings,
                    client => client.WriteFirmwareAsync(firmware, device.FamilyCode, cancellationToken, progress),
                    cancellationToken).ConfigureAwait(false);
                break;
            case ConnectionKind.LocalUsb:
                await ExecuteWithLocalUsbClientAsync(
                    client => client.WriteFirmwareAsync(firmware, device.FamilyCode, cancellationToken, progress),
                    cancellationToken).ConfigureAwait(false);
                break;
            case ConnectionKind.RemoteServer:
                await WriteRemoteFirmwareAsync(device, settings, firmware, $"repo:{fileName}", cancellationToken, progress).ConfigureAwait(false);
                break;
            default:
                throw new InvalidOperationException("This transport does not support firmware upgrade.");
        }
    }

    /// <summary>
    /// For .hex files the image is parsed into at most 512 KiB and the first 8192 bytes are
    /// dropped; the parsed image must be longer than 8192 bytes or the call throws. Any other
    /// extension is read as repository XML with package type 1.
    /// </summary>
    public async Task UpgradeFirmwareFromFileAsync(
        DeviceSummary device,
        ConnectionSettings settings,
        int deviceCode,
        string filePath,
        CancellationToken cancellationToken,
        IProgress<double>? progress = null)
    {
        byte[] firmware;
        if (string.Equals(Path.GetExtension(filePath), ".hex", StringComparison.OrdinalIgnoreCase))
        {
            var parsed = ParseIntelHexFirmware(filePath, 512 * 1024);
            if (parsed.Length <= 8192)
            {
                throw new InvalidOperationException("Firmware too short.");
            }

            firmware = parsed[8192..];
        }
        else
        {
            var document = XDocument.Load(filePath);
            firmware = ParseRepositoryFirmware(document, deviceCode, 1);
        }

        switch (device.ConnectionKind)
        {
            case ConnectionKind.LocalSerial:
                await ExecuteWithLocalSerialClientAsync(
                    device,
                    settings,
                    client => client.WriteFirmwareAsync(firmware, device.FamilyCode, cancellationToken, progress),
                    cancellationToken).ConfigureAwait(false);
                break;
            case ConnectionKind.LocalUsb:
                await ExecuteWithLocalUsbClientAsync(
                    client => client.WriteFirmwareAsync(firmware, device.FamilyCode, cancellationToken, progress),
                    cancellationToken).ConfigureAwait(false);
                break;
            case ConnectionKind.RemoteServer:
                // The resume key is the full path, so the same file reached through a relative
                // path still matches an earlier attempt.
                await WriteRemoteFirmwareAsync(device, settings, firmware, $"file:{Path.GetFullPath(filePath)}", cancellationToken, progress).ConfigureAwait(false);
                break;
            default:
                throw new InvalidOperationException("This transport does not support firmware upgrade.");
        }
    }

    /// <summary>
    /// Remote only. The device check runs before the download, so a local device fails without any
    /// repository request. pid and flag are passed to the bindata upload, which picks its method by
    /// pid.
    /// </summary>
    public async Task UploadAdvancedFirmwareFromRepositoryAsync(
        DeviceSummary device,
        ConnectionSettings settings,
        int deviceCode,
        string fileName,
        int packageType,
        ushort pid,
        byte flag,
        CancellationToken cancellationToken,
        IProgress<double>? progress = null)
    {
        EnsureRemote(device);
        var document = await _repositoryClient.ReadFirmwareAsync(settings, deviceCode, packageType, fileName, cancellationToken).ConfigureAwait(false);
        var firmware = ParseRepositoryFirmware(document, deviceCode, packageType);
        await WriteRemoteFirmwareExAsync(device, settings, firmware, pid, flag, cancellationToken, progress).ConfigureAwait(false);
    }

    /// <summary>
    /// Remote only. For .hex files the bytes from offset up to offset + length are kept: offset
    /// 8192 with length 65536 parses at most 73728 bytes and sends at most 65536. For XML files,
    /// offset and length are not used.
    /// </summary>
    public async Task UploadAdvancedFirmwareFromFileAsync(
        DeviceSummary device,
        ConnectionSettings settings,
        int deviceCode,
        string filePath,
        int packageType,
        ushort pid,
        int offset,
        int length,
        byte flag,
        CancellationToken cancellationToken,
        IProgress<double>? progress = null)
    {
        EnsureRemote(device);
        byte[] firmware;
        if (string.Equals(Path.GetExtension(filePath), ".hex", StringComparison.OrdinalIgnoreCase))
        {
            var parsed = ParseIntelHexFirmware(filePath, length + offset);
            // An image that ends at or before offset has nothing to send and is rejected.
            if (parsed.Length <= offset)
            {
                throw new InvalidOperationException("Firmware too short.");
            }

            firmware = parsed[offset..];
        }
        else
        {
            var document = XDocument.Load(filePath);
            firmware = ParseRepositoryFirmware(document, deviceCode, packageType);
        }

        await WriteRemoteFirmwareExAsync(device, settings, firmware, pid, flag, cancellationToken, progress).ConfigureAwait(false);
    }

    /// <summary>
    /// Progress reads 0 at the start and 5 once the XML is parsed; the upload's 0 to 100 is then
    /// scaled into 5 to 100, so an upload at 50 reports 52.5. USB devices are not supported here.
    /// </summary>
    public async Task UploadDallasAsync(
        DeviceSummary device,
        ConnectionSettings settings,
        string filePath,
        CancellationToken cancellationToken,
        IProgress<double>? progress = null)
    {
        progress?.Report(0);
        var document = XDocument.Load(filePath);
        progress?.Report(5);
        var (firmware, crc32) = ParseDallasDocument(document);
        progress?.Report(5);
        var uploadProgress = progress is null
            ? null
            : new Progress<double>(value => progress.Report(5 + value * 95 / 100.0));
        switch (device.ConnectionKind)
        {
            case ConnectionKind.LocalSerial:
                await ExecuteWithLocalSerialClientAsync(
                    device,
                    settings,
                    client => client.WriteDallasAsync(firmware, crc32, device.FamilyCode, cancellationToken, uploadProgress),
                    cancellationToken).ConfigureAwait(false);
                break;
            case ConnectionKind.RemoteServer:
                // Passing the Dallas CRC makes the remote writer skip resume tracking and send
                // that CRC in the closing item in place of its own checksums; the empty file key
                // is then unused.
                await WriteRemoteFirmwareAsync(device, settings, firmware, string.Empty, crc32, cancellationToken, uploadProgress).ConfigureAwait(false);
                break;
            default:
                throw new InvalidOperationException("This transport does not support Dallas upload.");
        }
        progress?.Report(100);
    }

    /// <summary>
    /// Both clear operations are serial only and differ only in the boolean passed to
    /// FormatDataAsync along with the IMEI.
    /// </summary>
    public async Task ClearLocalBlackBoxAsync(
        DeviceSummary device,
        ConnectionSettings settings,
        string imei,
        CancellationToken cancellationToken)
    {
        EnsureLocalSerial(device);
        await ExecuteWithLocalSerialClientAsync(
            device,
            settings,
            client => client.FormatDataAsync(imei, false, cancellationToken),
            cancellationToken).ConfigureAwait(false);
    }

    public async Task ClearLocalSettingsAsync(
        DeviceSummary device,
        ConnectionSettings settings,
        string imei,
        CancellationToken cancellationToken)
    {
        EnsureLocalSerial(device);
        await ExecuteWithLocalSerialClientAsync(
            device,
            settings,
            client => client.FormatDataAsync(imei, true, cancellationToken),
            cancellationToken).ConfigureAwait(false);
    }

    public async Task SetRemoteModeAsync(
        DeviceSummary device,
        ConnectionSettings settings,
        string mode,
        CancellationToken cancellationToken)
    {
        EnsureRemote(device);
        await SetRemoteModeAsync(settings, device.DeviceId, mode, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Maps the mode names in UdpModes to 0, 1 and 2 and sends "setmode imei,value" with the IMEI
    /// trimmed. Any other text throws before anything is sent.
    /// </summary>
    public async Task SetRemoteModeAsync(
        ConnectionSettings settings,
        string imei,
        string mode,
        CancellationToken cancellationToken)
    {
        var modeValue = mode switch
        {
            "TCP" => 0,
            "UDP" => 1,
            "NoSleep" => 2,
            _ => throw new InvalidOperationException($"Unknown transmission mode: {mode}")
        };

        await ExecuteRemoteAsync(
                settings,
                [$"setmode {imei.Trim()},{modeValue}"],
                cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Reads the IMEI, configuration, firmware and parameters in one serial client session, so the
    /// port is opened once. The results leave the lambda through the captured locals declared just
    /// below.
    /// </summary>
    private async Task<DeviceSessionSnapshot> LoadLocalSessionAsync(
        DeviceSummary device,
        ConnectionSettings settings,
        CancellationToken cancellationToken)
    {
        var imei = string.Empty;
        IReadOnlyList<ConfigurationRecord> configuration = Array.Empty<ConfigurationRecord>();
        var firmware = new List<FirmwareRecord>();
        var parameters = new List<ParameterRecord>();

        await ExecuteWithLocalSerialClientAsync(
            device,
            settings,
            async client =>
            {
                imei = await client.GetImeiAsync(cancellationToken).ConfigureAwait(false);
                var configurationBlocks = await client.ReadConfigurationListAsync(cancellationToken).ConfigureAwait(false);
                configuration = _catalog.CreateConfigurationRecords(configurationBlocks);
                var firmwareBlocks = await client.ReadFirmwareListAsync(cancellationToken).ConfigureAwait(false);
                firmware = firmwareBlocks.Select(_catalog.CreateFirmwareRecord).ToList();
                var parameterBlocks = await client.ReadParameterListAsync(cancellationToken).ConfigureAwait(false);
                parameters = parameterBlocks.Select(_catalog.CreateParameterRecord).ToList();
            },
            cancellationToken).ConfigureAwait(false);

        // The firmware version and the version number both come from the firmware record with PID
        // 1; without that record the version shows "Unknown" and the number is 0.
        var firmwareVersion = firmware.FirstOrDefault(item => item.Pid == 1)?.Version ?? "Unknown";
        var versionNumber = ExtractVersionNumber(firmware);
        // A new summary replaces the discovery placeholder. The IMEI fills the description and
        // identifier when one was read, LastSeen is the local time now, and FamilyCode is the one
        // inferred from the version or, when that gives 0, the previous FamilyCode.
        var updatedSummary = new DeviceSummary
        {
            DeviceId = device.DeviceId,
            Name = device.Name,
            Description = string.IsNullOrWhiteSpace(imei) ? "Local serial device" : $"Local device {imei}",
            Identifier = string.IsNullOrWhiteSpace(imei) ? "IMEI unavailable" : $"IMEI {imei}",
            FirmwareVersion = firmwareVersion,
            Endpoint = device.Endpoint,
            LastSeen = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
            Notes = "Double click to read all configuration and parameters.",
            ConnectionKind = device.ConnectionKind,
            FamilyCode = GetFamilyCodeFromVersion(versionNumber) is var inferredFamilyCode and not 0 ? inferredFamilyCode : device.FamilyCode,
            VersionNumber = versionNumber,
            IsOnline = true
        };

        return new DeviceSessionSnapshot
        {
            Device = updatedSummary,
            Configuration = configuration,
            Firmware = firmware,
            Parameters = parameters
        };
    }

    /// <summary>
    /// The six local loaders below share one shape: run a single read inside the transport helper,
    /// convert the blocks through the catalog, and return them through a captured local. progress
    /// goes straight to the client's reader.
    /// </summary>
    private async Task<IReadOnlyList<ConfigurationRecord>> LoadLocalConfigurationAsync(
        DeviceSummary device,
        ConnectionSettings settings,
        CancellationToken cancellationToken,
        IProgress<double>? progress)
    {
        IReadOnlyList<ConfigurationRecord> configuration = Array.Empty<ConfigurationRecord>();
        await ExecuteWithLocalSerialClientAsync(
            device,
            settings,
            async client =>
            {
                var blocks = await client.ReadConfigurationListAsync(cancellationToken, progress).ConfigureAwait(false);
                configuration = _catalog.CreateConfigurationRecords(blocks);
            },
            cancellationToken).ConfigureAwait(false);

        return configuration;
    }

    private async Task<IReadOnlyList<ConfigurationRecord>> LoadLocalUsbConfigurationAsync(
        DeviceSummary device,
        ConnectionSettings settings,
        CancellationToken cancellationToken,
        IProgress<double>? progress)
    {
        IReadOnlyList<ConfigurationRecord> configuration = Array.Empty<ConfigurationRecord>();
        await ExecuteWithLocalUsbClientAsync(
            async client =>
            {
                var blocks = await client.ReadConfigurationListAsync(cancellationToken, progress).ConfigureAwait(false);
                configuration = _catalog.CreateConfigurationRecords(blocks);
            },
            cancellationToken).ConfigureAwait(false);

        return configuration;
    }

    private async Task<IReadOnlyList<FirmwareRecord>> LoadLocalFirmwareAsync(
        DeviceSummary device,
        ConnectionSettings settings,
        CancellationToken cancellationToken,
        IProgress<double>? progress)
    {
        var firmware = new List<FirmwareRecord>();
        await ExecuteWithLocalSerialClientAsync(
            device,
            settings,
            async client =>
            {
                var blocks = await client.ReadFirmwareListAsync(cancellationToken, progress).ConfigureAwait(false);
                firmware = blocks.Select(_catalog.CreateFirmwareRecord).ToList();
            },
            cancellationToken).ConfigureAwait(false);

        return firmware;
    }

    private async Task<IReadOnlyList<FirmwareRecord>> LoadLocalUsbFirmwareAsync(
        DeviceSummary device,
        ConnectionSettings settings,
        CancellationToken cancellationToken,
        IProgress<double>? progress)
    {
        var firmware = new List<FirmwareRecord>();
        await ExecuteWithLocalUsbClientAsync(
            async client =>
            {
                var blocks = await client.ReadFirmwareListAsync(cancellationToken, progress).ConfigureAwait(false);
                firmware = blocks.Select(_catalog.CreateFirmwareRecord).ToList();
            },
            cancellationToken).ConfigureAwait(false);

        return firmware;
    }

    private async Task<IReadOnlyList<ParameterRecord>> LoadLocalParametersAsync(
        DeviceSummary device,
        ConnectionSettings settings,
        CancellationToken cancellationToken,
        IProgress<double>? progress)
    {
        var parameters = new List<ParameterRecord>();
        await ExecuteWithLocalSerialClientAsync(
            device,
            settings,
            async client =>
            {
                var blocks = await client.ReadParameterListAsync(cancellationToken, progress).ConfigureAwait(false);
                parameters = blocks.Select(_catalog.CreateParameterRecord).ToList();
            },
            cancellationToken).ConfigureAwait(false);

        return parameters;
    }

    private async Task<IReadOnlyList<ParameterRecord>> LoadLocalUsbParametersAsync(
        DeviceSummary device,
        ConnectionSettings settings,
        CancellationToken cancellationToken,
        IProgress<double>? progress)
    {
        var parameters = new List<ParameterRecord>();
        await ExecuteWithLocalUsbClientAsync(
            async client =>
            {
                var blocks = await client.ReadParameterListAsync(cancellationToken, progress).ConfigureAwait(false);
                parameters = blocks.Select(_catalog.CreateParameterRecord).ToList();
            },
            cancellationToken).ConfigureAwait(false);

        return parameters;
    }

    /// <summary>
    /// Same steps as the serial session load, but without an IMEI read, so the description and
    /// identifier are fixed texts.
    /// </summary>
    private async Task<DeviceSessionSnapshot> LoadLocalUsbSessionAsync(
        DeviceSummary device,
        ConnectionSettings settings,
        CancellationToken cancellationToken)
    {
        IReadOnlyList<ConfigurationRecord> configuration = Array.Empty<ConfigurationRecord>();
        var firmware = new List<FirmwareRecord>();
        var parameters = new List<ParameterRecord>();

        await ExecuteWithLocalUsbClientAsync(
            async client =>
            {
                var configurationBlocks = await client.ReadConfigurationListAsync(cancellationToken).ConfigureAwait(false);
                configuration = _catalog.CreateConfigurationRecords(configurationBlocks);
                var firmwareBlocks = await client.ReadFirmwareListAsync(cancellationToken).ConfigureAwait(false);
                firmware = firmwareBlocks.Select(_catalog.CreateFirmwareRecord).ToList();
                var parameterBlocks = await client.ReadParameterListAsync(cancellationToken).ConfigureAwait(false);
                parameters = parameterBlocks.Select(_catalog.CreateParameterRecord).ToList();
            },
            cancellationToken).ConfigureAwait(false);

        var firmwareVersion = firmware.FirstOrDefault(item => item.Pid == 1)?.Version ?? "Unknown";
        var versionNumber = ExtractVersionNumber(firmware);
        var updatedSummary = new DeviceSummary
        {
            DeviceId = device.DeviceId,
            Name = device.Name,
            Description = "Local USB HID recovery device",
            Identifier = "USB HID recovery",
            FirmwareVersion = firmwareVersion,
            Endpoint = device.Endpoint,
            LastSeen = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
            Notes = "Double click to read all configuration and parameters.",
            ConnectionKind = device.ConnectionKind,
            FamilyCode = GetFamilyCodeFromVersion(versionNumber) is var inferredFamilyCode and not 0 ? inferredFamilyCode : device.FamilyCode,
            VersionNumber = versionNumber,
            IsOnline = true
        };

        return new DeviceSessionSnapshot
        {
            Device = updatedSummary,
            Configuration = configuration,
            Firmware = firmware,
            Parameters = parameters
        };
    }

    /// <summary>
    /// Remote session: configuration through readcfg, firmware through LoadRemoteFirmwareAsync and
    /// parameters through data, each a separate server command. The device summary is returned as
    /// given.
    /// </summary>
    private async Task<DeviceSessionSnapshot> LoadRemoteSessionAsync(
        DeviceSummary device,
        ConnectionSettings settings,
        CancellationToken cancellationToken)
    {
        var configurationBlocks = await ReadRemoteBlocksAsync(settings, $"readcfg {device.DeviceId}", "configuration: ", cancellationToken).ConfigureAwait(false);
        var configuration = _catalog.CreateConfigurationRecords(configurationBlocks);
        var firmware = await LoadRemoteFirmwareAsync(device, settings, cancellationToken, null).ConfigureAwait(false);
        // No count prefix is passed for data, so ReadRemoteBlocksAsync cannot compute intermediate
        // progress for it.
        var parameters = (await ReadRemoteBlocksAsync(settings, $"data {device.DeviceId}", null, cancellationToken).ConfigureAwait(false))
            .Select(_catalog.CreateParameterRecord)
            .ToList();

        return new DeviceSessionSnapshot
        {
            Device = device,
            Configuration = configuration,
            Firmware = firmware,
            Parameters = parameters
        };
    }

    private async Task<IReadOnlyList<ConfigurationRecord>> LoadRemoteConfigurationAsync(
        DeviceSummary device,
        ConnectionSettings settings,
        CancellationToken cancellationToken,
        IProgress<double>? progress)
    {
        var configurationBlocks = await ReadRemoteBlocksAsync(settings, $"readcfg {device.DeviceId}", "configuration: ", cancellationToken, progress).ConfigureAwait(false);
        return _catalog.CreateConfigurationRecords(configurationBlocks);
    }

    private async Task<IReadOnlyList<FirmwareRecord>> LoadRemoteFirmwareAsync(
        DeviceSummary device,
        ConnectionSettings settings,
        CancellationToken cancellationToken,
        IProgress<double>? progress)
    {
        // Versions that pass this check are read from the server's status list. All others get
        // summary records built from fields the device record already holds, with no server call.
        if (UseRemoteStatusForFirmware(device))
        {
            return (await ReadRemoteBlocksAsync(settings, $"readstat {device.DeviceId}", "status: ", cancellationToken, progress).ConfigureAwait(false))
                .Select(_catalog.CreateFirmwareRecord)
                .ToList();
        }

        // Progress jumps from 0 to 100 because the summary is built locally.
        progress?.Report(0d);
        var summary = CreateFirmwareSummaryRecords(device);
        progress?.Report(100d);
        return summary;
    }

    private async Task<IReadOnlyList<ParameterRecord>> LoadRemoteParametersAsync(
        DeviceSummary device,
        ConnectionSettings settings,
        CancellationToken cancellationToken,
        IProgress<double>? progress)
    {
        var parameterBlocks = await ReadRemoteBlocksAsync(settings, $"data {device.DeviceId}", null, cancellationToken, progress).ConfigureAwait(false);
        return parameterBlocks.Select(_catalog.CreateParameterRecord).ToList();
    }

    /// <summary>
    /// Sends "list" and turns each "item: " line with at least 11 comma-separated fields into a
    /// remote DeviceSummary; shorter lines and other lines are skipped.
    /// </summary>
    private async Task<IReadOnlyList<DeviceSummary>> GetRemoteDevicesAsync(ConnectionSettings settings, CancellationToken cancellationToken)
    {
        var response = await ExecuteRemoteAsync(settings, ["list"], cancellationToken).ConfigureAwait(false);
        var result = new List<DeviceSummary>();

        foreach (var line in response)
        {
            if (!line.StartsWith("item: ", StringComparison.Ordinal))
            {
                continue;
            }

            // Field order: IMEI, description, database key, CCID, version number, Rx, Tx, host,
            // port, last connection and timeout, then the optional serial number, vehicle brand,
            // model, registration, production year and company. Only the description and the
            // optional fields are trimmed.
            var parts = line[6..].Split(',');
            if (parts.Length < 11)
            {
                continue;
            }

            var imei = parts[0];
            var description = parts[1].Trim();
            if (string.IsNullOrWhiteSpace(description))
            {
                description = imei;
            }

            // Numeric fields that fail to parse become 0 rather than rejecting the line.
            var databaseKey = ParseUInt(parts[2]);
            var ccid = parts[3];
            var versionNumber = ParseUInt(parts[4]);
            var rxData = ParseUInt(parts[5]);
            var txData = ParseUInt(parts[6]);
            var host = parts[7];
            var port = ParseUShort(parts[8]);
            var lastConnection = parts[9];
            var timeout = ParseUInt(parts[10]);
            var serialNumber = parts.Length > 11 ? parts[11].Trim() : string.Empty;
            var vehicleBrand = parts.Length > 12 ? parts[12].Trim() : string.Empty;
            var vehicleModel = parts.Length > 13 ? parts[13].Trim() : string.Empty;
            var vehicleRegistrationNumber = parts.Length > 14 ? parts[14].Trim() : string.Empty;
            // A production year of "0" is treated as not set and becomes empty.
            var vehicleProductionYear = parts.Length > 15 ? NormalizeOptionalNumericText(parts[15]) : string.Empty;
            var companyName = parts.Length > 16 ? parts[16].Trim() : string.Empty;
            // The counters are folded into Notes for display and are also kept in their own
            // properties.
            var notes = $"Database key {databaseKey}, CCID {ccid}, Rx {rxData}, Tx {txData}, timeout {timeout}";

            // FirmwareVersion is the catalog's text form of the version number, FamilyCode is
            // derived from the same number, and every listed device is marked online.
            result.Add(new DeviceSummary
            {
                DeviceId = imei,
                Name = imei,
                Description = description,
                Identifier = $"IMEI {imei}",
                FirmwareVersion = DelphiCatalogService.FormatVersion(versionNumber),
                Endpoint = $"tcp://{host}:{port}",
                LastSeen = lastConnection,
                Notes = notes,
                ConnectionKind = ConnectionKind.RemoteServer,
                FamilyCode = GetFamilyCodeFromVersion(versionNumber),
                VersionNumber = versionNumber,
                DatabaseKey = databaseKey,
                Ccid = ccid,
                SerialNumber = serialNumber,
                CompanyName = companyName,
                VehicleBrand = vehicleBrand,
                VehicleModel = vehicleModel,
                VehicleRegistrationNumber = vehicleRegistrationNumber,
                VehicleProductionYear = vehicleProductionYear,
                RxData = rxData,
                TxData = txData,
                RemoteHost = host,
                RemotePort = port,
                TimeoutSeconds = timeout,
                IsOnline = true
            });
        }

        return result;
    }

    /// <summary>
    /// Runs one command and collects its "item: pid,length,hex" lines as blocks. When countPrefix
    /// is given, a line such as "configuration: 40" sets the expected count, and each item line
    /// then advances progress, so the 10th item of 40 reports 25.
    /// </summary>
    private async Task<IReadOnlyList<ProtocolDataBlock>> ReadRemoteBlocksAsync(
        ConnectionSettings settings,
        string command,
        string? countPrefix,
        CancellationToken cancellationToken,
        IProgress<double>? progress = null)
    {
        progress?.Report(0d);
        // -1 means no count is known yet; progress then stays at 0 until the final 100.
        var expectedCount = -1;
        var receivedCount = 0;

        var response = await ExecuteRemoteAsync(
                settings,
                [command],
                cancellationToken,
                line =>
                {
                    if (!string.IsNullOrWhiteSpace(countPrefix) &&
                        line.StartsWith(countPrefix, StringComparison.OrdinalIgnoreCase))
                    {
                        // An unparsable count also sets the expectation back to -1, so later item
                        // lines give no intermediate progress.
                        expectedCount = int.TryParse(
                            line[countPrefix.Length..],
                            NumberStyles.Integer,
                            CultureInfo.InvariantCulture,
                            out var parsedCount)
                            ? parsedCount
                            : -1;

                        // An empty list reports completion as soon as its count line arrives.
                        if (expectedCount == 0)
                        {
                            progress?.Report(100d);
                        }
                    }
                    else if (line.StartsWith("item: ", StringComparison.Ordinal))
                    {
                        receivedCount++;
                        if (expectedCount > 0)
                        {
                            // Capped at 100 in case more items arrive than were announced.
                            progress?.Report(Math.Min(100d, receivedCount * 100d / expectedCount));
                        }
                    }
                })
            .ConfigureAwait(false);
        var result = new List<ProtocolDataBlock>();

        foreach (var line in response)
        {
            if (!line.StartsWith("item: ", StringComparison.Ordinal))
            {
                continue;
            }

            // Fields are not trimmed here. Length comes from the line rather than from the payload
            // size, and a bad hex field throws FormatException from Convert.FromHexString.
            var parts = line[6..].Split(',');
            if (parts.Length < 3)
            {
                continue;
            }

            result.Add(new ProtocolDataBlock
            {
                Pid = ParseUShort(parts[0]),
                Length = ParseUShort(parts[1]),
                Payload = Convert.FromHexString(parts[2])
            });
        }

        // Reports 100 even when no count line was seen.
        progress?.Report(100d);
        return result;
    }

    /// <summary>
    /// Parses stored block text: one block per line, the "item: " prefix optional, fields trimmed.
    /// Lines with fewer than three fields are skipped; bad hex throws InvalidOperationException
    /// with the caller's message, as does non-blank text that yields no block. Empty or blank text
    /// returns an empty list.
    /// </summary>
    private static IReadOnlyList<ProtocolDataBlock> ParseProtocolDataBlocks(string text, string invalidDataMessage)
    {
        var blocks = new List<ProtocolDataBlock>();
        foreach (var rawLine in text.Split(["\r\n", "\n", "\r"], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var lineValue = rawLine.StartsWith("item: ", StringComparison.Ordinal) ? rawLine[6..] : rawLine;
            var parts = lineValue.Split(',', StringSplitOptions.TrimEntries);
            if (parts.Length < 3)
            {
                continue;
            }

            try
            {
                var payload = Convert.FromHexString(parts[2]);
                blocks.Add(new ProtocolDataBlock
                {
                    Pid = ParseUShort(parts[0]),
                    Length = ParseUShort(parts[1]),
                    Payload = payload
                });
            }
            catch (FormatException ex)
            {
                throw new InvalidOperationException(invalidDataMessage, ex);
            }
        }

        if (blocks.Count == 0 && !string.IsNullOrWhiteSpace(text))
        {
            throw new InvalidOperationException(invalidDataMessage);
        }

        return blocks;
    }

    /// <summary>
    /// Reads the PID 1 firmware version as "major.minor.build" and packs it as major * 1000000 +
    /// minor * 1000 + build, so "6.10.154" gives 6010154. A missing version, or one without exactly
    /// three parts, gives 0; a non-numeric part counts as 0.
    /// </summary>
    private static uint ExtractVersionNumber(IEnumerable<FirmwareRecord> firmware)
    {
        var versionText = firmware.FirstOrDefault(item => item.Pid == 1)?.Version;
        if (string.IsNullOrWhiteSpace(versionText))
        {
            return 0;
        }

        var parts = versionText.Split('.', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (parts.Length != 3)
        {
            return 0;
        }

        return (ParseUInt(parts[0]) * 1000000u) +
               (ParseUInt(parts[1]) * 1000u) +
               ParseUInt(parts[2]);
    }

    /// <summary>
    /// Trims the text and blanks it when it is empty or parses as the number 0: " 0 " and "" give
    /// "", "2015" stays, and non-numeric text such as "n/a" is kept as trimmed.
    /// </summary>
    private static string NormalizeOptionalNumericText(string value)
    {
        var normalized = value.Trim();
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return string.Empty;
        }

        return uint.TryParse(normalized, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) && parsed == 0
            ? string.Empty
            : normalized;
    }

    /// <summary>
    /// Guard for every operation that speaks the remote command protocol; it throws the same
    /// message whatever the operation is.
    /// </summary>
    private static void EnsureRemote(DeviceSummary device)
    {
        if (device.ConnectionKind != ConnectionKind.RemoteServer)
        {
            throw new InvalidOperationException("Advanced remote parameters are only available for server sessions.");
        }
    }

    /// <summary>
    /// Used by the clear operations, which exist only on the serial client.
    /// </summary>
    private static void EnsureLocalSerial(DeviceSummary device)
    {
        if (device.ConnectionKind != ConnectionKind.LocalSerial)
        {
            throw new InvalidOperationException("Operation available only for local serial devices.");
        }
    }

    /// <summary>
    /// Decides from the version number whether a remote device's firmware list comes from readstat.
    /// The number splits as family = v / 1000000, prefix = v / 1000 and build = v % 1000: 6011160
    /// gives prefix 6011 and build 160, which passes the 154 threshold, while 6011150 fails and
    /// family 6 is outside the always-on range 7 to 13.
    /// </summary>
    private static bool UseRemoteStatusForFirmware(DeviceSummary device)
    {
        var version = device.VersionNumber;
        var prefix = version / 1000;
        var build = version % 1000;
        var family = version / 1000000;

        return (prefix == 4008 && build >= 116) ||
               ((prefix == 6010 || prefix == 6011 || prefix == 6012 || prefix == 6013) && build >= 154) ||
               ((prefix == 6020 || prefix == 6021 || prefix == 6022 || prefix == 6023) && build >= 144) ||
               ((prefix == 5001 || prefix == 5002) && build >= 40) ||
               ((prefix == 5003 || prefix == 5004) && build >= 38) ||
               prefix == 5010 ||
               prefix == 5012 ||
               family is 7 or 8 or 9 or 10 or 11 or 12 or 13;
    }

    /// <summary>
    /// Eleven name and value records taken from the device record; the version is the raw packed
    /// number, not the dotted text.
    /// </summary>
    private static IReadOnlyList<FirmwareRecord> CreateFirmwareSummaryRecords(DeviceSummary device)
    {
        return
        [
            CreateFirmwareSummaryRecord("Description", device.Description),
            CreateFirmwareSummaryRecord("Imei", device.DeviceId),
            CreateFirmwareSummaryRecord("Version", device.VersionNumber.ToString(CultureInfo.InvariantCulture)),
            CreateFirmwareSummaryRecord("DatabaseKey", device.DatabaseKey.ToString(CultureInfo.InvariantCulture)),
            CreateFirmwareSummaryRecord("SimCcid", device.Ccid),
            CreateFirmwareSummaryRecord("DeviceIP", device.RemoteHost),
            CreateFirmwareSummaryRecord("DevicePort", device.RemotePort.ToString(CultureInfo.InvariantCulture)),
            CreateFirmwareSummaryRecord("LoginTime", device.LastSeen),
            CreateFirmwareSummaryRecord("RxData", device.RxData.ToString(CultureInfo.InvariantCulture)),
            CreateFirmwareSummaryRecord("TxData", device.TxData.ToString(CultureInfo.InvariantCulture)),
            CreateFirmwareSummaryRecord("Timeout", device.TimeoutSeconds.ToString(CultureInfo.InvariantCulture))
        ];
    }

    /// <summary>
    /// Summary records carry PID 0, length 0 and no raw data, so a lookup for the PID 1 version
    /// record finds none among them.
    /// </summary>
    private static FirmwareRecord CreateFirmwareSummaryRecord(string name, string value)
    {
        return new FirmwareRecord
        {
            Name = name,
            Version = value,
            BuildDate = string.Empty,
            Description = "Remote device summary copied from the device explorer.",
            Status = "Reported",
            Pid = 0,
            Length = 0,
            RawData = []
        };
    }

    /// <summary>
    /// Picks the first firmware element anywhere in the document whose device and type attributes
    /// equal deviceCode and packageType; a missing attribute never matches. Its record children are
    /// hex-decoded and concatenated in document order.
    /// </summary>
    private static byte[] ParseRepositoryFirmware(XDocument document, int deviceCode, int packageType)
    {
        var root = document.Descendants("firmware")
            .FirstOrDefault(element =>
                (int?)element.Attribute("device") == deviceCode &&
                (int?)element.Attribute("type") == packageType);

        if (root is null)
        {
            throw new InvalidOperationException("The selected repository entry does not contain firmware for the current device family.");
        }

        var payload = new List<byte>();
        foreach (var record in root.Elements("record"))
        {
            // Blank records are skipped. An odd digit count and a non-hex character both throw,
            // with the same message.
            var text = (record.Value ?? string.Empty).Trim();
            if (text.Length == 0)
            {
                continue;
            }

            if ((text.Length & 1) != 0)
            {
                throw new InvalidOperationException("Repository firmware record contains invalid hex data.");
            }

            try
            {
                payload.AddRange(Convert.FromHexString(text));
            }
            catch (FormatException ex)
            {
                throw new InvalidOperationException("Repository firmware record contains invalid hex data.", ex);
            }
        }

        // An entry whose records are all blank counts as missing firmware.
        if (payload.Count == 0)
        {
            throw new InvalidOperationException("The selected repository entry does not contain firmware payload.");
        }

        return payload.ToArray();
    }

    /// <summary>
    /// Remote-only advanced upload. An empty image is rejected before any progress is reported. PID
    /// 11 takes the one-block-per-command path; every other PID takes the eight-blocks-per-command
    /// path.
    /// </summary>
    private async Task WriteRemoteFirmwareExAsync(
        DeviceSummary device,
        ConnectionSettings settings,
        byte[] firmware,
        ushort pid,
        byte flag,
        CancellationToken cancellationToken,
        IProgress<double>? progress)
    {
        EnsureRemote(device);
        if (firmware.Length == 0)
        {
            throw new InvalidOperationException("Firmware package is empty.");
        }

        progress?.Report(0);

        if (pid != 11)
        {
            await WriteRemoteFirmwareBindataFastAsync(device, settings, firmware, pid, flag, cancellationToken, progress).ConfigureAwait(false);
            return;
        }

        await WriteRemoteFirmwareBindataSlowAsync(device, settings, firmware, pid, flag, cancellationToken, progress).ConfigureAwait(false);
    }

    private async Task WriteRemoteFirmwareBindataFastAsync(
        DeviceSummary device,
        ConnectionSettings settings,
        byte[] firmware,
        ushort pid,
        byte flag,
        CancellationToken cancellationToken,
        IProgress<double>? progress)
    {
        // Splits the image into 2048-byte records of eight 256-byte blocks and pads the tail with
        // 0xFF. A 5000-byte image gives (4999 / 2048) + 1 = 3 records, 24 blocks and a 6144-byte
        // padded buffer.
        var records = ((firmware.Length - 1) / 2048) + 1;
        var totalBlocks = records * 8;
        var padded = new byte[totalBlocks * 256];
        Array.Fill(padded, (byte)0xFF);
        Array.Copy(firmware, padded, firmware.Length);

        // A 32-bit plain sum of all bytes sent so far. Each header carries the sum from before
        // that record's blocks, so the first header carries 0 and later ones include the padding
        // bytes of earlier records.
        uint crc = 0;
        for (var recordIndex = 0; recordIndex < records; recordIndex++)
        {
            // setIndex is the 0-based index of the record's first block; totalBlocks gives the
            // server the full block count.
            var setIndex = recordIndex * 8;
            var commands = new List<string>(9)
            {
                $"bindata {device.DeviceId},8,{setIndex},{crc},{totalBlocks},{flag}"
            };

            for (var part = 0; part < 8; part++)
            {
                var offset = (setIndex + part) * 256;
                var block = new byte[256];
                Array.Copy(padded, offset, block, 0, 256);
                foreach (var value in block)
                {
                    crc += value;
                }

                commands.Add($"item: {pid},256,{Convert.ToHexString(block)}");
            }

            var response = await ExecuteRemoteAsync(settings, commands, cancellationToken).ConfigureAwait(false);
            // The reply must be exactly two lines, the second equal to "item: 8"; anything else
            // stops the upload with "Data overflow." and no resume state is kept on this path.
            if (response.Count != 2 || !string.Equals(response[1], "item: 8", StringComparison.Ordinal))
            {
                throw new InvalidOperationException("Data overflow.");
            }

            // Progress is per record and reaches 100 with the last one; there is no closing
            // checksum command on this path.
            progress?.Report((recordIndex + 1) * 100d / records);
        }
    }

    /// <summary>
    /// Sends one 256-byte block per command, 0-based, each header carrying the same checksum of the
    /// whole padded image and the total block count. A 600-byte image gives 3 blocks, the last
    /// holding 88 image bytes followed by 168 bytes of 0xFF.
    /// </summary>
    private async Task WriteRemoteFirmwareBindataSlowAsync(
        DeviceSummary device,
        ConnectionSettings settings,
        byte[] firmware,
        ushort pid,
        byte flag,
        CancellationToken cancellationToken,
        IProgress<double>? progress)
    {
        var records = ((firmware.Length - 1) / 256) + 1;
        var padded = new byte[records * 256];
        Array.Fill(padded, (byte)0xFF);
        Array.Copy(firmware, padded, firmware.Length);

        // sum1 adds each byte and sum2 adds each new sum1. Both are 16-bit and wrap on overflow,
        // because compound assignment on ushort truncates the result.
        ushort sum1 = 0;
        ushort sum2 = 0;
        foreach (var value in padded)
        {
            sum1 += value;
            sum2 += sum1;
        }

        // sum2 goes in the high 16 bits and sum1 in the low 16 bits, so sums 0x1234 and 0x5678
        // give 0x56781234.
        var crc = ((uint)sum2 << 16) | sum1;

        for (var recordIndex = 0; recordIndex < records; recordIndex++)
        {
            var offset = recordIndex * 256;
            var block = new byte[256];
            Array.Copy(padded, offset, block, 0, 256);

            var response = await ExecuteRemoteAsync(
                    settings,
                    [
                        $"bindata {device.DeviceId},1,{recordIndex},{crc},{records},{flag}",
                        $"item: {pid},256,{Convert.ToHexString(block)}"
                    ],
                    cancellationToken)
                .ConfigureAwait(false);

            // The reply must be exactly two lines with "item: 1" second; otherwise the upload
            // stops with "Data overflow.".
            if (response.Count != 2 || !string.Equals(response[1], "item: 1", StringComparison.Ordinal))
            {
                throw new InvalidOperationException("Data overflow.");
            }

            progress?.Report((recordIndex + 1) * 100d / records);
        }
    }

    /// <summary>
    /// Reads an Intel HEX file into a buffer of maxSize bytes pre-filled with 0xFF, so gaps between
    /// records read as 0xFF. Each line must start with ':' and hold whole hex bytes whose sum,
    /// checksum included, is 0 modulo 256. The result ends after the highest byte written.
    /// </summary>
    private static byte[] ParseIntelHexFirmware(string filePath, int maxSize)
    {
        var payload = Enumerable.Repeat((byte)0xFF, maxSize).ToArray();
        // One past the highest address written; it sets the length of the result.
        var topIndex = 0;
        // Upper 16 address bits, set by type 04 records; it starts at 0.
        var highBase = 0;

        foreach (var rawLine in File.ReadLines(filePath))
        {
            if (string.IsNullOrWhiteSpace(rawLine))
            {
                continue;
            }

            if (!rawLine.StartsWith(':'))
            {
                throw new InvalidOperationException("Can not process the selected file.");
            }

            var line = rawLine[1..].Trim();
            if ((line.Length & 1) != 0)
            {
                throw new InvalidOperationException("Can not process the selected file.");
            }

            // Non-hex characters make Convert.FromHexString throw FormatException rather than the
            // message the other checks use.
            var record = Convert.FromHexString(line);
            if (record.Length < 5)
            {
                throw new InvalidOperationException("Can not process the selected file.");
            }

            // A record is the count byte, two address bytes, the type byte, count data bytes and
            // the checksum, so a count of 3 needs exactly 8 bytes.
            var length = record[0];
            if (record.Length != length + 5)
            {
                throw new InvalidOperationException("Can not process the selected file.");
            }

            byte checksum = 0;
            foreach (var value in record)
            {
                checksum = (byte)(checksum + value);
            }

            if (checksum != 0)
            {
                throw new InvalidOperationException("Can not process the selected file.");
            }

            var address = (record[1] << 8) | record[2];
            var type = record[3];

            switch (type)
            {
                case 0x00:
                {
                    // With highBase 0x0001 and address 0x0200 the data goes to 0x10200, which is
                    // 66048. Bytes outside 0 to maxSize - 1 are skipped; a highBase of 0x8000 or
                    // more shifts into the sign bit and gives a negative address, which the target
                    // < 0 test drops.
                    var absoluteAddress = address + (highBase << 16);
                    for (var index = 0; index < length; index++)
                    {
                        var target = absoluteAddress + index;
                        if (target < 0 || target >= maxSize)
                        {
                            continue;
                        }

                        payload[target] = record[4 + index];
                        if (topIndex < target + 1)
                        {
                            topIndex = target + 1;
                        }
                    }

                    break;
                }
                // End-of-file record: reading stops here and any later lines are ignored.
                case 0x01:
                    return payload[..topIndex];
                // Extended linear address with two big-endian data bytes. Other record types, such
                // as start or segment addresses, are skipped without changing the address base.
                case 0x04:
                    if (length != 2)
                    {
                        throw new InvalidOperationException("Can not process the selected file.");
                    }

                    highBase = (record[4] << 8) | record[5];
                    break;
            }
        }

        // Reached when the file has no end-of-file record.
        return payload[..topIndex];
    }

    /// <summary>
    /// Plain firmware write; the null Dallas CRC turns on resume tracking and the writer's own
    /// checksum.
    /// </summary>
    private async Task WriteRemoteFirmwareAsync(
        DeviceSummary device,
        ConnectionSettings settings,
        byte[] firmware,
        string fileKey,
        CancellationToken cancellationToken,
        IProgress<double>? progress)
    {
        await WriteRemoteFirmwareAsync(device, settings, firmware, fileKey, null, cancellationToken, progress).ConfigureAwait(false);
    }

    /// <summary>
    /// Sends the image as 1-based 256-byte records, eight per writefirm command, then one command
    /// with any leftover records plus a closing item holding the record count and a checksum. A
    /// 1000-byte image gives (999 / 256) + 1 = 4 records, so no batch fills and one command
    /// "writefirm imei,5" carries all four plus the closing item.
    /// </summary>
    private async Task WriteRemoteFirmwareAsync(
        DeviceSummary device,
        ConnectionSettings settings,
        byte[] firmware,
        string fileKey,
        uint? dallasCrc32,
        CancellationToken cancellationToken,
        IProgress<double>? progress)
    {
        EnsureRemote(device);
        progress?.Report(0);

        var records = ((firmware.Length - 1) / 256) + 1;
        // Dallas uploads never resume; otherwise the start position is 0 or the last record of a
        // batch confirmed by an earlier attempt.
        var resumeStartPosition = dallasCrc32 is null
            ? BeginFirmwareUploadResume(device, fileKey, records)
            : 0;
        // crc1 adds every byte of every padded block and crc2 adds each new crc1, both wrapping at
        // 16 bits. They also run over skipped batches, because the closing checksum covers the
        // whole image.
        ushort crc1 = 0;
        ushort crc2 = 0;
        var batch = new List<string>(9);

        // recordIndex is 1-based here, unlike the bindata paths.
        for (var recordIndex = 1; recordIndex <= records; recordIndex++)
        {
            var block = new byte[256];
            // Pre-filling with 0xFF pads the last record when the image length is not a multiple
            // of 256.
            Array.Fill(block, (byte)0xFF);
            var offset = (recordIndex - 1) * 256;
            var count = Math.Min(256, firmware.Length - offset);
            Array.Copy(firmware, offset, block, 0, count);

            for (var index = 0; index < block.Length; index++)
            {
                crc1 = (ushort)(crc1 + block[index]);
                crc2 = (ushort)(crc1 + crc2);
            }

            batch.Add($"item: {recordIndex},256,{Convert.ToHexString(block)}");

            // Only full batches of eight are sent inside the loop; up to seven leftover records
            // stay in batch for the closing command.
            if (batch.Count >= 8)
            {
                // Batches whose last record is at or below the resume position were confirmed
                // earlier and are dropped unsent, with progress still advanced. With a resume
                // position of 16, the batches ending at records 8 and 16 are skipped and sending
                // starts with record 17.
                if (dallasCrc32 is null && recordIndex <= resumeStartPosition)
                {
                    progress?.Report(recordIndex * 100.0 / (records + 1));
                    batch.Clear();
                    continue;
                }

                await ExecuteWriteFirmwareBatchAsync(device, settings, batch, cancellationToken).ConfigureAwait(false);
                if (dallasCrc32 is null)
                {
                    // Recorded only after the command returns without throwing, so the remembered
                    // position never runs ahead of what the server accepted.
                    UpdateFirmwareUploadResumeProgress(recordIndex);
                }
                // Divides by records + 1, so progress stays below 100 until the closing command
                // succeeds.
                progress?.Report(recordIndex * 100.0 / (records + 1));
                batch.Clear();
            }
        }

        // Closing payload: the record count as a little-endian 16-bit value, then four checksum
        // bytes, low byte first.
        var payload = new byte[6];
        payload[0] = (byte)(records & 0xFF);
        payload[1] = (byte)(records >> 8);
        if (dallasCrc32 is not null)
        {
            // Dallas uploads send the CRC from the XML, low byte first, under item 65534.
            var crc = dallasCrc32.Value;
            payload[2] = (byte)(crc & 0xFF);
            payload[3] = (byte)((crc >> 8) & 0xFF);
            payload[4] = (byte)((crc >> 16) & 0xFF);
            payload[5] = (byte)((crc >> 24) & 0xFF);
            batch.Add($"item: 65534,6,{Convert.ToHexString(payload)}");
        }
        else
        {
            // Otherwise crc1 then crc2, each low byte first, under item 65535.
            payload[2] = (byte)(crc1 & 0xFF);
            payload[3] = (byte)(crc1 >> 8);
            payload[4] = (byte)(crc2 & 0xFF);
            payload[5] = (byte)(crc2 >> 8);
            batch.Add($"item: 65535,6,{Convert.ToHexString(payload)}");
        }

        // If this throws, the resume state keeps the last confirmed batch, so the next attempt
        // with the same key skips those batches.
        await ExecuteWriteFirmwareBatchAsync(device, settings, batch, cancellationToken).ConfigureAwait(false);
        if (dallasCrc32 is null)
        {
            // Cleared only after the closing command succeeds.
            ClearFirmwareUploadResume();
        }
        progress?.Report(100);
    }

    /// <summary>
    /// Returns the position to skip to. An existing state with progress for the same device ID,
    /// transport and file key is kept, with only TotalRecords refreshed; in any other case a fresh
    /// state starts at 0 and replaces whatever state was there.
    /// </summary>
    private int BeginFirmwareUploadResume(DeviceSummary device, string fileKey, int totalRecords)
    {
        var existingState = _lastFirmwareUploadResumeState;
        if (existingState is not null &&
            existingState.LastPosition > 0 &&
            string.Equals(existingState.DeviceId, device.DeviceId, StringComparison.Ordinal) &&
            existingState.ConnectionKind == device.ConnectionKind &&
            string.Equals(existingState.FileKey, fileKey, StringComparison.OrdinalIgnoreCase))
        {
            _lastFirmwareUploadResumeState = existingState with { TotalRecords = totalRecords };
            return existingState.LastPosition;
        }

        _lastFirmwareUploadResumeState = new FirmwareUploadResumeState(
            device.DeviceId,
            device.ConnectionKind,
            fileKey,
            0,
            totalRecords);
        return 0;
    }

    /// <summary>
    /// Does nothing when no state exists, so an update after a clear is ignored.
    /// </summary>
    private void UpdateFirmwareUploadResumeProgress(int lastPosition)
    {
        if (_lastFirmwareUploadResumeState is null)
        {
            return;
        }

        _lastFirmwareUploadResumeState = _lastFirmwareUploadResumeState with { LastPosition = lastPosition };
    }

    private void ClearFirmwareUploadResume()
    {
        _lastFirmwareUploadResumeState = null;
    }

    /// <summary>
    /// Prefixes the item lines with "writefirm imei,count", where count is the number of item lines
    /// in the batch, the closing item included.
    /// </summary>
    private async Task ExecuteWriteFirmwareBatchAsync(
        DeviceSummary device,
        ConnectionSettings settings,
        IReadOnlyList<string> batch,
        CancellationToken cancellationToken)
    {
        var commands = new List<string>(batch.Count + 1)
        {
            $"writefirm {device.DeviceId},{batch.Count}"
        };
        commands.AddRange(batch);
        await ExecuteRemoteAsync(settings, commands, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Builds one writecfg command holding every delete and write. Deletes come first, packed 64 to
    /// an item, and the header count is the number of item lines: 130 deletes make (129 / 64) + 1 =
    /// 3 items of 64, 64 and 2 entries, and with 5 writes the header reads "writecfg imei,8".
    /// </summary>
    private async Task WriteRemoteConfigurationListAsync(
        DeviceSummary device,
        IReadOnlyList<ConfigurationRecord> deleteRecords,
        IReadOnlyList<(ConfigurationRecord Record, string Value)> writeRecords,
        ConnectionSettings settings,
        CancellationToken cancellationToken)
    {
        var deleteBatchCount = deleteRecords.Count == 0 ? 0 : ((deleteRecords.Count - 1) / 64) + 1;
        // With nothing to change, no command is sent at all.
        if (deleteBatchCount == 0 && writeRecords.Count == 0)
        {
            return;
        }

        var commands = new List<string>(1 + deleteBatchCount + writeRecords.Count)
        {
            $"writecfg {device.DeviceId},{writeRecords.Count + deleteBatchCount}"
        };

        for (var start = 0; start < deleteRecords.Count; start += 64)
        {
            var batchCount = Math.Min(64, deleteRecords.Count - start);
            // Each deleted entry takes four bytes, PID then length, both little-endian, so a full
            // batch is 256 bytes sent as "item: 65535,256,...".
            var payload = new byte[batchCount * 4];
            for (var index = 0; index < batchCount; index++)
            {
                var record = deleteRecords[start + index];
                var offset = index * 4;
                payload[offset] = (byte)(record.Pid & 0xFF);
                payload[offset + 1] = (byte)(record.Pid >> 8);
                payload[offset + 2] = (byte)(record.Length & 0xFF);
                payload[offset + 3] = (byte)(record.Length >> 8);
            }

            commands.Add($"item: 65535,{payload.Length},{Convert.ToHexString(payload)}");
        }

        foreach (var (record, value) in writeRecords)
        {
            // Every value is encoded before the command is sent, so one bad value throws and none
            // of the deletes or writes go out.
            if (!_catalog.TryEncodeConfiguration(record, value, out var payload, out var error))
            {
                throw new InvalidOperationException(error);
            }

            commands.Add($"item: {record.Pid},{payload.Length},{Convert.ToHexString(payload)}");
        }

        await ExecuteRemoteAsync(settings, commands, cancellationToken).ConfigureAwait(false);
    }

    private MelmetraSerialClient CreateSerialClient(DeviceSummary device, ConnectionSettings settings)
    {
        // The log lambda reads _deviceDebugLog when each line arrives rather than capturing its
        // current value.
        return new MelmetraSerialClient(device.DeviceId, settings.BaudRate, line => _deviceDebugLog?.Invoke(line));
    }

    /// <summary>
    /// Thin wrapper over ExecuteWithLocalUsbClientCoreAsync.
    /// </summary>
    private Task ExecuteWithLocalUsbClientAsync(
        Func<MelmetraUsbHidClient, Task> action,
        CancellationToken cancellationToken)
    {
        return ExecuteWithLocalUsbClientCoreAsync(action, cancellationToken);
    }

    private async Task ExecuteWithLocalSerialClientAsync(
        DeviceSummary device,
        ConnectionSettings settings,
        Func<MelmetraSerialClient, Task> action,
        CancellationToken cancellationToken)
    {
        // An open debug client on the same port holds the serial port, whatever its baud rate, so
        // it is closed for the duration of the action and reopened afterwards.
        var restartDebugSession = false;
        // The lock is held only while deciding and closing the debug session, not while the action
        // runs.
        await _localDeviceLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Only a serial debug session on this same port is closed; a USB session, or one on
            // another port, stays open.
            restartDebugSession = _localDebugClient is not null &&
                                  string.Equals(_localDebugPortName, device.DeviceId, StringComparison.OrdinalIgnoreCase);
            if (restartDebugSession)
            {
                await StopLocalDebugSessionCoreAsync().ConfigureAwait(false);
            }
        }
        finally
        {
            _localDeviceLock.Release();
        }

        try
        {
            // A new client for the port and baud rate in settings; await using disposes it when
            // the action finishes or throws, before the finally below reopens the debug session.
            await using var client = CreateSerialClient(device, settings);
            await action(client).ConfigureAwait(false);
        }
        finally
        {
            if (restartDebugSession)
            {
                // Runs even after a failed action. The session is reopened with this call's
                // settings, so its baud rate becomes settings.BaudRate. If the token is already
                // cancelled, the lock wait throws and the session stays closed.
                await StartLocalDebugSessionAsync(device, settings, cancellationToken).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// When a USB debug session exists, the action runs on that client while the lock is held, so
    /// stopping or swapping the session waits until it ends. Otherwise a temporary client,
    /// connected with null in place of the debug log, is used outside the lock and disposed after
    /// the action.
    /// </summary>
    private async Task ExecuteWithLocalUsbClientCoreAsync(
        Func<MelmetraUsbHidClient, Task> action,
        CancellationToken cancellationToken)
    {
        await _localDeviceLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (_localUsbDebugClient is not null)
            {
                await action(_localUsbDebugClient).ConfigureAwait(false);
                return;
            }
        }
        finally
        {
            _localDeviceLock.Release();
        }

        await using var client = await MelmetraUsbHidClient.ConnectAsync(null, cancellationToken).ConfigureAwait(false);
        await action(client).ConfigureAwait(false);
    }

    /// <summary>
    /// Caller must hold _localDeviceLock. Disposes whichever debug client is open and resets all
    /// session fields, and does nothing harmful when no session is open.
    /// </summary>
    private async Task StopLocalDebugSessionCoreAsync()
    {
        if (_localDebugClient is not null)
        {
            await _localDebugClient.DisposeAsync().ConfigureAwait(false);
            _localDebugClient = null;
        }

        if (_localUsbDebugClient is not null)
        {
            await _localUsbDebugClient.DisposeAsync().ConfigureAwait(false);
            _localUsbDebugClient = null;
        }

        _localDebugPortName = null;
        _localUsbDebugDeviceId = null;
        _localDebugBaudRate = 0;
    }

    /// <summary>
    /// Every remote command goes through here. The application log is handed to the remote client
    /// only when a log and a level-two predicate are both set and the predicate returns true at
    /// this moment; onLine is passed through for per-line handling such as progress.
    /// </summary>
    private Task<IReadOnlyList<string>> ExecuteRemoteAsync(
        ConnectionSettings settings,
        IReadOnlyList<string> commands,
        CancellationToken cancellationToken,
        Action<string>? onLine = null)
        => _remoteClient.ExecuteAsync(
            settings,
            commands,
            cancellationToken,
            onLine,
            _applicationLog is not null && (_isLevelTwoEnabled?.Invoke() ?? false)
                ? _applicationLog
                : null);

    /// <summary>
    /// Reads the first data element whose type attribute is 2: its crcc attribute is the CRC, and
    /// its text children are joined in order. The joined text is sent as its ASCII bytes, not
    /// hex-decoded.
    /// </summary>
    private static (byte[] Firmware, uint Crc32) ParseDallasDocument(XDocument document)
    {
        var root = document.Descendants("data")
            .FirstOrDefault(element => (int?)element.Attribute("type") == 2);
        if (root is null)
        {
            throw new InvalidOperationException("The selected XML file does not contain Dallas payload.");
        }

        // A missing crcc attribute and a value of 0 are both rejected as invalid.
        var crc32 = (uint?)root.Attribute("crcc") ?? 0;
        if (crc32 == 0)
        {
            throw new InvalidOperationException("The selected XML file does not contain valid Dallas CRC.");
        }

        var payload = new StringBuilder();
        foreach (var element in root.Elements("text"))
        {
            payload.Append(element.Value);
        }

        if (payload.Length == 0)
        {
            throw new InvalidOperationException("The selected XML file does not contain Dallas payload.");
        }

        return (Encoding.ASCII.GetBytes(payload.ToString()), crc32);
    }

    /// <summary>
    /// ExecutionAndPublication runs the loader at most once per Lazy; if the loader throws, the
    /// Lazy caches that exception and rethrows it on every access until ReloadCatalogs replaces the
    /// Lazy.
    /// </summary>
    private static Lazy<DeviceCatalogData> CreateDeviceCatalogLoader()
        => new(LoadDeviceCatalog, LazyThreadSafetyMode.ExecutionAndPublication);

    private static DeviceCatalogData LoadDeviceCatalog()
    {
        var jsonPath = CatalogPathProvider.GetCatalogFilePath("device.json");

        try
        {
            var rawJson = File.ReadAllText(jsonPath);
            // A JSON literal null deserializes to null and an empty array to an empty list; both
            // are rejected.
            var entries = JsonSerializer.Deserialize<List<DeviceCatalogEntry>>(rawJson, DeviceJsonOptions);
            if (entries is null)
            {
                throw new InvalidDataException("Device catalog JSON is empty.");
            }

            if (entries.Count == 0)
            {
                throw new InvalidDataException("Device catalog JSON does not contain any definitions.");
            }

            var definitions = entries
                .Select(entry => new DeviceCatalogDefinition(entry.Code, entry.Label, entry.Image ?? string.Empty))
                .ToList();

            // ToDictionary throws ArgumentException on a repeated code or label, and a null label
            // makes the label dictionary throw as well. Neither exception is among the types
            // wrapped below, so they propagate as they are.
            return new DeviceCatalogData(
                definitions.ToDictionary(definition => definition.Code),
                definitions.ToDictionary(definition => definition.Label, StringComparer.Ordinal),
                definitions.Select(definition => definition.Label).ToArray());
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or InvalidDataException)
        {
            // Only the file name, not the full path, appears in the message; the original
            // exception is kept as InnerException.
            var fileName = Path.GetFileName(jsonPath);
            throw new InvalidOperationException($"Could not load device catalog from '{fileName}'.", ex);
        }
    }

    /// <summary>
    /// Invalid, negative or out-of-range text returns 0 rather than throwing, so a bad field and a
    /// real 0 look the same to callers.
    /// </summary>
    private static uint ParseUInt(string value) => uint.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) ? parsed : 0;

    /// <summary>
    /// Values above 65535, such as "70000", fail to parse and return 0.
    /// </summary>
    private static ushort ParseUShort(string value) => ushort.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) ? parsed : (ushort)0;
}
