/*
 * Exercises MelmetraRepositoryClient against a fresh RepositoryStandIn per test. It covers
 * writing, listing and deleting a configuration file; listing firmware packages by family and type
 * and reading one; filtering firmware lists by the device's version; and finding configuration
 * history by IMEI, id or serial number. Only the repository address, port and credentials in
 * Settings matter; the server fields are filler.
 */
using System.Xml.Linq;
using TorveNia.Models;
using TorveNia.Services;
using TorveNia.Stubs;

namespace TorveNia.Tests;

/// <summary>The program's repository client against the repository stand-in.</summary>
public sealed class RepositoryClientTests : IDisposable
{
    private readonly RepositoryStandIn _repository = RepositoryStandIn.Start();
    private readonly MelmetraRepositoryClient _client = new();

    public void Dispose() => _repository.Dispose();

    /// <summary>
    /// The password parameter defaults to the right one, and a call may supply another.
    /// </summary>
    private ConnectionSettings Settings(string password = RepositoryStandIn.Password) => new()
    {
        ServerAddress = "127.0.0.1",
        ServerPort = 1,
        ServerConnectionType = ConnectionSettings.ConnectionTypePlainText,
        ServerTrustedThumbprint = string.Empty,
        ServerUser = string.Empty,
        ServerPassword = string.Empty,
        RepositoryAddress = "127.0.0.1",
        RepositoryPort = _repository.Port,
        RepositoryUser = RepositoryStandIn.User,
        RepositoryPassword = password,
        BaudRate = 230400
    };

    [Fact]
    public async Task ExportsListsAndDeletesAConfiguration()
    {
        // The shape the view model exports.
        var document = new XDocument(
            new XElement("melmetra",
                new XAttribute("ver", "1"),
                new XElement("config",
                    new XAttribute("device", 6),
                    new XAttribute("type", "1"),
                    new XElement("record", new XAttribute("key", "APN"), new XAttribute("value", "fleet & co")),
                    new XElement("description", "Bus depot"))));

        await _client.WriteConfigurationAsync(Settings(), 6, "Bus 12.xml", document, CancellationToken.None);
        // The written name, space included, must appear exactly once in the family-6 list.
        Assert.Single(await _client.ListConfigurationsAsync(Settings(), 6, CancellationToken.None), entry => entry.Name == "Bus 12.xml");

        await _client.DeleteConfigurationAsync(Settings(), 6, "Bus 12.xml", CancellationToken.None);
        Assert.DoesNotContain(await _client.ListConfigurationsAsync(Settings(), 6, CancellationToken.None), entry => entry.Name == "Bus 12.xml");
    }

    [Fact]
    public async Task ListsFirmwareForADeviceCodeAndReadsOnePackage()
    {
        var entries = await _client.ListFirmwareForDeviceAsync(Settings(), 6, 1, CancellationToken.None);
        // Both type-1 packages for family 6 come back oldest first, each with a release date.
        Assert.Equal([6002015u, 6003015u], entries.Select(entry => entry.VersionNumber));
        Assert.All(entries, entry => Assert.NotEmpty(entry.ReleaseDate));

        var document = await _client.ReadFirmwareAsync(Settings(), 6, entries[1].Name, CancellationToken.None);
        // What the manager looks for: the firmware element of device and type, with hex records.
        var firmware = Assert.Single(document.Descendants("firmware"), element => (int?)element.Attribute("device") == 6 && (int?)element.Attribute("type") == 1);
        // The second package holds 600 bytes spread across its hex records.
        Assert.Equal(600, firmware.Elements("record").Sum(record => Convert.FromHexString(record.Value).Length));
    }

    [Fact]
    public async Task FirmwareListsSkipOlderVersionsOfTheDevicesFamily()
    {
        // The device's family code wins over the fallback; its version hides older packages.
        var newer = await _client.ListFirmwareAsync(Settings(), 6, "6.3.15", 10, true, CancellationToken.None);
        Assert.Equal([6003015u], newer.Select(entry => entry.VersionNumber));
        // Family 0 with "Unknown" firmware falls back to the family-10 packages, and with no
        // version none of them is hidden.
        var all = await _client.ListFirmwareAsync(Settings(), 0, "Unknown", 10, true, CancellationToken.None);
        Assert.Equal([10002015u, 10003015u], all.Select(entry => entry.VersionNumber));
        // With 10.2.16 on the device, 10002015 is older and left out, which leaves 10003015.
        var recent = await _client.ListRecentFirmwareAsync(Settings(), "10.2.16", CancellationToken.None);
        Assert.Equal([10003015u], recent.Select(entry => entry.VersionNumber));
    }

    [Theory]
    [InlineData(ConfigurationHistorySearchKind.Imei, "356307042441013")]
    [InlineData(ConfigurationHistorySearchKind.Id, "1001")]
    [InlineData(ConfigurationHistorySearchKind.SerialNumber, " MM6-000123 ")]
    public async Task FindsHistoryByEachKindOfIdentifier(ConfigurationHistorySearchKind kind, string identifier)
    {
        var entries = await _client.ListConfigurationHistoryAsync(Settings(), kind, identifier, CancellationToken.None);

        // All three identifiers find the same two history entries, id 2 before id 1.
        Assert.Equal([2, 1], entries.Select(entry => entry.Id));
    }
}
