/*
 * Drives MelmetraManagerService end to end. Each test gets a fresh DeviceStandIn, a
 * RemoteServerStandIn without TLS, a RepositoryStandIn, a temp folder and ConnectionSettings
 * pointing at all three on loopback. Local jobs address the device by its port path through a
 * LocalSerial summary of family 6. Remote jobs use a device summary taken from workspace
 * discovery. Input files (Intel HEX, firmware XML, Dallas XML) are written into the temp folder
 * before the job reads them, and Dispose stops the three and deletes the folder.
 */
using System.IO.Hashing;
using System.Text;
using System.Xml.Linq;
using TorveNia.Models;
using TorveNia.Services;
using TorveNia.Stubs;

namespace TorveNia.Tests;

/// <summary>
/// The device jobs through MelmetraManagerService as the view model calls it, against the device,
/// remote server and repository stand-ins.
/// </summary>
public sealed class ManagerTests : IDisposable
{
    private readonly MelmetraManagerService _manager = new();
    private readonly DeviceStandIn _device = DeviceStandIn.Start();
    private readonly RemoteServerStandIn _server = RemoteServerStandIn.Start(tls: false);
    private readonly RepositoryStandIn _repository = RepositoryStandIn.Start();
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own folder, which Dispose
    /// deletes recursively.
    /// </summary>
    private readonly DirectoryInfo _files = Directory.CreateTempSubdirectory("torvenia-manager");
    private readonly ConnectionSettings _settings;
    private readonly DeviceSummary _local;

    public ManagerTests()
    {
        // 230400 is the baud rate the jobs run at; the Dallas test opens its debug session at
        // 115200 so that the two differ.
        _settings = Settings(230400);
        _local = Summary(_device.PortPath, ConnectionKind.LocalSerial, familyCode: 6);
    }

    public void Dispose()
    {
        _device.Dispose();
        _server.Dispose();
        _repository.Dispose();
        _files.Delete(recursive: true);
    }

    [Fact]
    public async Task DiscoversTheRemoteDevicesIntoTheTree()
    {
        var log = new List<string>();

        var workspace = await _manager.DiscoverWorkspaceAsync(_settings, log.Add, CancellationToken.None);

        // Devices[1] is the remote branch of the tree; its children must follow the server's
        // device order, matched IMEI to DeviceId.
        var remote = workspace.Devices[1].Children.Select(item => item.Device!).ToList();
        Assert.Equal(_server.Devices.Select(device => device.Imei), remote.Select(device => device.DeviceId));
        Assert.Equal("6.10.160", remote[0].FirmwareVersion);
        Assert.Equal(6, remote[0].FamilyCode);
        Assert.Equal("Volvo", remote[0].VehicleBrand);
        // Discovery writes nothing to the log callback when the server answers normally.
        Assert.Empty(log);
    }

    [Fact]
    public async Task UpgradesLocalFirmwareFromHexAndXmlFiles()
    {
        // 8892 bytes (8192 + 700) in a repeating pattern, so misplaced bytes show up in the
        // comparison; index * 13 is truncated to a byte.
        var image = Enumerable.Range(0, 8192 + 700).Select(index => (byte)(index * 13)).ToArray();
        var hex = Path.Combine(_files.FullName, "firmware.hex");
        // One 16-byte data record per chunk at address index * 16, then the end-of-file record.
        // The highest address, 8880, still fits the record's 16-bit address field.
        File.WriteAllLines(hex, [.. image.Chunk(16).Select((chunk, index) => HexRecord(index * 16, 0, chunk)), ":00000001FF"]);

        await _manager.UpgradeFirmwareFromFileAsync(_local, _settings, 6, hex, CancellationToken.None);
        // The device must hold, from its start, the 700 bytes that the file places at address 8192
        // and up.
        Assert.Equal(image[8192..], _device.InstalledFirmware![..700]);

        var xml = Path.Combine(_files.FullName, "firmware.xml");
        // A firmware element for device 6 and type 1 whose record texts are hex; 256 + 44 bytes
        // make the 300 compared below.
        new XDocument(new XElement("fw", new XElement("firmware", new XAttribute("device", 6), new XAttribute("type", 1),
            new XElement("record", Convert.ToHexString(image[..256])), new XElement("record", Convert.ToHexString(image[256..300]))))).Save(xml);

        await _manager.UpgradeFirmwareFromFileAsync(_local, _settings, 6, xml, CancellationToken.None);
        Assert.Equal(image[..300], _device.InstalledFirmware![..300]);
    }

    [Fact]
    public async Task UploadsDallasToTheLocalDevice()
    {
        var keys = "01A2B3C4D5E6F708;0102030405060708;";
        var dallas = Path.Combine(_files.FullName, "dallas.xml");
        // crcc holds the CRC-32 of the ASCII key text as a decimal number, so the device can check
        // what it received.
        File.WriteAllText(dallas, $"""<dallas><data type="2" crcc="{Crc32.HashToUInt32(Encoding.ASCII.GetBytes(keys))}"><text>{keys}</text></data></dallas>""");

        // The device debug session listens on the port at another baud rate; the upload closes it
        // for its run.
        await _manager.StartLocalDebugSessionAsync(_local, Settings(115200));
        await _manager.UploadDallasAsync(_local, _settings, dallas, CancellationToken.None);
        Assert.Equal(keys, Encoding.ASCII.GetString(_device.InstalledDallas!));
        await _manager.StopLocalDebugSessionAsync();
    }

    [Fact]
    public async Task RunsTheJobsOfARemoteDevice()
    {
        var field = _server.Devices[0];
        var remote = (await _manager.DiscoverWorkspaceAsync(_settings, null, CancellationToken.None)).Devices[1].Children[0].Device!;

        var configuration = await _manager.LoadConfigurationAsync(remote, _settings, CancellationToken.None);
        var pin = configuration.Single(record => record.Name == "Pin");
        var apn = configuration.Single(record => record.Name == "Apn");
        // The first list names records to delete and the second pairs a record with its new text.
        // The asserts check that pid 5 is gone and that Apn is padded with NULs to 32 bytes.
        await _manager.WriteConfigurationListAsync(remote, [pin], [(apn, "fleet.apn")], _settings, CancellationToken.None);
        Assert.DoesNotContain(field.Configuration, record => record.Pid == 5);
        Assert.Equal("fleet.apn".PadRight(32, '\0'), Encoding.ASCII.GetString(field.Configuration.Single(record => record.Pid == 2).Payload));

        var firmware = await _manager.LoadFirmwareAsync(remote, _settings, CancellationToken.None);
        Assert.Equal("6.10.160", firmware.Single(record => record.Pid == 1).Version);

        await _manager.SetRemoteParameterAsync(remote, _settings, 21, [3, 7], CancellationToken.None);
        // Two values set on parameter 21 read back as four, with the unset places as 0.
        Assert.Equal("3,7,0,0", await _manager.GetRemoteParameterAsync(remote, _settings, 21, CancellationToken.None));

        await _manager.SetRemoteModeAsync(remote, _settings, "NoSleep", CancellationToken.None);
        // The mode name "NoSleep" arrives at the device as mode 2.
        Assert.Equal(2, field.Mode);
        await _manager.DisconnectRemoteDeviceAsync(remote, _settings, CancellationToken.None);

        var packages = await _manager.GetRepositoryFirmwarePackagesByDeviceCodeAsync(_settings, 6, 1, CancellationToken.None);
        await _manager.UpgradeFirmwareAsync(remote, _settings, 6, packages[0].Name, CancellationToken.None);
        // The repository package installs 768 bytes, and a finished upgrade leaves no resume info
        // under its "repo:" key.
        Assert.Equal(768, field.InstalledFirmware!.Length);
        Assert.Null(_manager.GetPendingFirmwareResumeInfo(remote, $"repo:{packages[0].Name}"));
    }

    [Fact]
    public async Task PassesRepositoryConfigurationsAndHistoryThrough()
    {
        var configurations = await _manager.GetRepositoryConfigurationsAsync(_settings, 6, CancellationToken.None);
        var document = await _manager.ReadRepositoryConfigurationAsync(_settings, 6, configurations[0].Name, CancellationToken.None);
        Assert.Contains(document.Descendants("record"), record => (string?)record.Attribute("key") == "Apn");

        var history = await _manager.GetConfigurationHistoryAsync(_settings, ConfigurationHistorySearchKind.Imei, _device.Imei, CancellationToken.None);
        var records = await _manager.ReadConfigurationHistoryConfigAsync(_settings, history[0].Id, CancellationToken.None);
        Assert.Equal("internet", records.Single(record => record.Name == "Apn").Value);
    }

    [Fact]
    public async Task RefusesABadHexChecksumADallasCrcAndTheWrongTransport()
    {
        var hex = Path.Combine(_files.FullName, "bad.hex");
        // Keeps the record but swaps its last two hex digits, the checksum, for 00. For data 1, 2,
        // 3 at address 0 the right checksum is F7, so the file is refused.
        File.WriteAllText(hex, HexRecord(0, 0, [1, 2, 3])[..^2] + "00\n");
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => _manager.UpgradeFirmwareFromFileAsync(_local, _settings, 6, hex, CancellationToken.None));
        Assert.Equal("Can not process the selected file.", error.Message);

        var dallas = Path.Combine(_files.FullName, "nocrc.xml");
        File.WriteAllText(dallas, """<dallas><data type="2"><text>0102</text></data></dallas>""");
        // Without a crcc attribute the upload is refused with its own message.
        error = await Assert.ThrowsAsync<InvalidOperationException>(() => _manager.UploadDallasAsync(_local, _settings, dallas, CancellationToken.None));
        Assert.Equal("The selected XML file does not contain valid Dallas CRC.", error.Message);
        // A CRC that doesn't match: the device's NAK becomes the exception.
        File.WriteAllText(dallas, """<dallas><data type="2" crcc="12345"><text>0102</text></data></dallas>""");
        error = await Assert.ThrowsAsync<InvalidOperationException>(() => _manager.UploadDallasAsync(_local, _settings, dallas, CancellationToken.None));
        Assert.Equal($"Device rejected Dallas checksum with code {DeviceStandIn.ErrorChecksum}.", error.Message);

        var remote = Summary(_server.Devices[0].Imei, ConnectionKind.RemoteServer, 6);
        // Clearing the black box needs a LocalSerial summary, and reading advanced parameters
        // needs a RemoteServer one.
        error = await Assert.ThrowsAsync<InvalidOperationException>(() => _manager.ClearLocalBlackBoxAsync(remote, _settings, _device.Imei, CancellationToken.None));
        Assert.Equal("Operation available only for local serial devices.", error.Message);
        error = await Assert.ThrowsAsync<InvalidOperationException>(() => _manager.GetRemoteParameterAsync(_local, _settings, 21, CancellationToken.None));
        Assert.Equal("Advanced remote parameters are only available for server sessions.", error.Message);
        // None of the refused jobs left firmware on the device.
        Assert.Null(_device.InstalledFirmware);
    }

    /// <summary>
    /// Loopback plain-text settings for the server and the repository, at the given baud rate.
    /// </summary>
    private ConnectionSettings Settings(int baudRate) => new()
    {
        ServerAddress = "127.0.0.1",
        ServerPort = _server.Port,
        ServerConnectionType = ConnectionSettings.ConnectionTypePlainText,
        ServerTrustedThumbprint = string.Empty,
        ServerUser = _server.User,
        ServerPassword = _server.Password,
        RepositoryAddress = "127.0.0.1",
        RepositoryPort = _repository.Port,
        RepositoryUser = RepositoryStandIn.User,
        RepositoryPassword = RepositoryStandIn.Password,
        BaudRate = baudRate
    };

    /// <summary>
    /// Every text field gets the id; only the kind and the family differ between summaries.
    /// </summary>
    private static DeviceSummary Summary(string deviceId, ConnectionKind kind, int familyCode) => new()
    {
        DeviceId = deviceId,
        Name = deviceId,
        Description = deviceId,
        Identifier = deviceId,
        FirmwareVersion = "Unknown",
        Endpoint = deviceId,
        LastSeen = string.Empty,
        Notes = string.Empty,
        ConnectionKind = kind,
        FamilyCode = familyCode
    };

    /// <summary>One Intel HEX record with its checksum.</summary>
    private static string HexRecord(int address, byte type, byte[] data)
    {
        // Length, 16-bit address (high byte, then low byte), type, then the data: the fields the
        // checksum covers.
        byte[] record = [(byte)data.Length, (byte)(address >> 8), (byte)address, type, .. data];
        // Two's complement of the byte sum. For data 1, 2, 3 at address 0 the sum is 3 + 0 + 0 + 0
        // + 1 + 2 + 3 = 9, and the checksum is 0x100 - 9 = 0xF7. A sum that is a multiple of 256
        // gives 0x100, which the byte cast turns into 0.
        var checksum = (byte)(0x100 - record.Sum(value => value) % 0x100);
        return $":{Convert.ToHexString(record)}{checksum:X2}";
    }
}
