using System.Security.Cryptography;
using System.Text.Json;
using TorveNia.Models;
using TorveNia.Services;
using TorveNia.Stubs;

namespace TorveNia.Tests;

/// <summary>DelphiCatalogService with the shipped Catalog: what a device holds as text, and back.</summary>
public sealed class CatalogTests
{
    private readonly DelphiCatalogService _catalog = new();

    [Fact]
    public async Task DeviceListsShowAsTextAndConfigurationEncodesBack()
    {
        using var device = DeviceStandIn.Start();
        await using var client = new MelmetraSerialClient(device.PortPath, 230400);

        var configuration = _catalog.CreateConfigurationRecords(await client.ReadConfigurationListAsync(CancellationToken.None));
        var firmware = (await client.ReadFirmwareListAsync(CancellationToken.None)).Select(_catalog.CreateFirmwareRecord).ToList();
        var parameters = (await client.ReadParameterListAsync(CancellationToken.None)).Select(_catalog.CreateParameterRecord).ToList();

        Assert.Equal(
            ["Apn=internet", "Pin=0000", "ServerPort=6000", "Options=0,2", "ReportingInterval=60"],
            configuration.Select(record => $"{record.Name}={record.Value}"));
        foreach (var record in configuration)
        {
            Assert.True(_catalog.TryEncodeConfiguration(record, record.Value, out var payload, out _));
            Assert.Equal(record.RawData, payload);
        }

        Assert.Equal(["6.2.15", "2026-03-01", "356307042441013"], firmware.Select(record => record.Version));
        Assert.Equal(["12.450 V", "21 ", "23.5 °C", "1048576 m"], parameters.Select(record => $"{record.Value} {record.Unit}"));
    }

    [Theory]
    [InlineData(185, "00112233445566778899AABBCCDDEEFF", "00112233445566778899AABBCCDDEEFF")]
    [InlineData(2, "666C656574", "fleet")]
    [InlineData(65534, "01", "1")]
    [InlineData(33, "FFFFFFFF", "4294967295")]
    [InlineData(18, "0500000020000000", "0,2,37")]
    [InlineData(64, "0300050008001000", "3,5,8,16")]
    [InlineData(999, "0A1B", "0A1B")]
    [InlineData(16, "0A1B2C", "0A1B2C")]
    public void EachCodecDecodesAndEncodesBack(ushort pid, string hex, string text)
    {
        var bytes = Convert.FromHexString(hex);
        var record = _catalog.CreateConfigurationRecords([new ProtocolDataBlock { Pid = pid, Length = (ushort)bytes.Length, Payload = bytes }]).Single();

        Assert.Equal(text, record.Value);
        // A block no definition fits (unknown PID, or a fixed-size codec of another length) is
        // shown as hex and never written back.
        Assert.Equal(record.CanEncode, _catalog.TryEncodeConfiguration(record, text, out var payload, out _));
        Assert.Equal(record.CanEncode ? bytes : [], payload);
    }

    [Theory]
    [InlineData(185, "00", "ABC", "invalid value")]
    [InlineData(2, "41", "café", "only printable ASCII")]
    [InlineData(2, "41", "a,b", "character , is not allowed")]
    [InlineData(5, "30303030", "12345", "maximum length is 4")]
    [InlineData(32, "3C00", "5", "minimum value is 10")]
    [InlineData(33, "00000000", "-1", "from 0 to 4294967295")]
    [InlineData(18, "05000000", "37", "from 0 to 31")]
    [InlineData(64, "0000000000000000", "3,x", "from 0 to 65535")]
    public void RefusesABadValueWithItsReason(ushort pid, string hex, string value, string reason)
    {
        var bytes = Convert.FromHexString(hex);
        var record = _catalog.CreateConfigurationRecords([new ProtocolDataBlock { Pid = pid, Length = (ushort)bytes.Length, Payload = bytes }]).Single();

        Assert.False(_catalog.TryEncodeConfiguration(record, value, out _, out var error));
        Assert.Contains(reason, error);
    }

    [Theory]
    [InlineData(6002015u, "6.2.15")]
    [InlineData(10000001u, "10.0.1")]
    [InlineData(0u, "Unknown")]
    public void FormatsVersionNumbers(uint number, string text) => Assert.Equal(text, DelphiCatalogService.FormatVersion(number));

    [Fact]
    public void ShippedCatalogLoadsAndMatchesItsManifest()
    {
        var root = CatalogPathProvider.GetBundledCatalogRootPath();
        var families = JsonDocument.Parse(File.ReadAllText(Path.Combine(root, "device.json"))).RootElement.EnumerateArray().ToList();
        Assert.Contains(families, family => family.GetProperty("code").GetInt32() == 6);
        Assert.Equal(families.Count, families.Select(family => family.GetProperty("code").GetInt32()).Distinct().Count());
        Assert.Equal(families.Count, families.Select(family => family.GetProperty("label").GetString()).Distinct().Count());

        var definitions = _catalog.GetConfigurationDefinitions();
        Assert.Equal("1", definitions.Single(definition => definition.Pid == 0xFFFE).DefaultValue);
        Assert.Equal(definitions.Count, definitions.Select(definition => definition.Name).Distinct().Count());

        var manifest = CatalogPackageService.TryReadBundledManifest()!;
        Assert.Null(CatalogPackageService.GetCompatibilityIssue(manifest));
        Assert.Equal(Directory.GetFiles(root).Length - 1, manifest.Files.Count);
        foreach (var (name, file) in manifest.Files)
        {
            Assert.Equal(file.Sha256, Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(Path.Combine(root, name)))));
        }
    }
}
