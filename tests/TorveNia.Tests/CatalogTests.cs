/*
 * Round-trips payloads through DelphiCatalogService with the shipped Catalog. Each case wraps hex
 * bytes in a ProtocolDataBlock for one pid and lets the catalog turn it into a configuration
 * record. It then checks the record's text, and that encoding that text gives back the same bytes.
 * The second theory feeds a bad text to TryEncodeConfiguration and expects false, with the reason
 * somewhere in its error.
 */
using System.Security.Cryptography;
using System.Text.Json;
using TorveNia.Models;
using TorveNia.Services;

namespace TorveNia.Tests;

/// <summary>DelphiCatalogService with the shipped Catalog: what a device holds as text, and back.</summary>
public sealed class CatalogTests
{
    private readonly DelphiCatalogService _catalog = new();

    [Theory]
    [InlineData(185, "00112233445566778899AABBCCDDEEFF", "00112233445566778899AABBCCDDEEFF")]
    [InlineData(2, "666C656574", "fleet")]
    [InlineData(65534, "01", "1")]
    [InlineData(33, "FFFFFFFF", "4294967295")]
    [InlineData(18, "0500000020000000", "0,2,37")]
    [InlineData(64, "0300050008001000", "3,5,8,16")]
    public void EachCodecDecodesAndEncodesBack(ushort pid, string hex, string text)
    {
        var bytes = Convert.FromHexString(hex);
        // Single() holds because exactly one block goes in; Length mirrors the byte count of the
        // payload.
        var record = _catalog.CreateConfigurationRecords([new ProtocolDataBlock { Pid = pid, Length = (ushort)bytes.Length, Payload = bytes }]).Single();

        Assert.Equal(text, record.Value);
        // Encoding the shown text must rebuild the original payload byte for byte, its width
        // included, not just some value that decodes the same.
        Assert.True(_catalog.TryEncodeConfiguration(record, text, out var payload, out _));
        Assert.Equal(bytes, payload);
    }

    [Theory]
    [InlineData(185, "00", "ABC", "invalid value")]
    [InlineData(2, "41", "café", "only printable ASCII")]
    [InlineData(2, "41", "a,b", "character , is not allowed")]
    [InlineData(5, "30303030", "12345", "maximum length is 4")]
    [InlineData(32, "3C00", "5", "minimum value is 10")]
    [InlineData(33, "00000000", "-1", "from 0 to 4294967295")]
    [InlineData(18, "05000000", "37", "from 0 to 31")]
    public void RefusesABadValueWithItsReason(ushort pid, string hex, string value, string reason)
    {
        var bytes = Convert.FromHexString(hex);
        var record = _catalog.CreateConfigurationRecords([new ProtocolDataBlock { Pid = pid, Length = (ushort)bytes.Length, Payload = bytes }]).Single();

        // The record itself is valid; only the new text is refused, and the reason only has to
        // appear as a substring of the error.
        Assert.False(_catalog.TryEncodeConfiguration(record, value, out _, out var error));
        Assert.Contains(reason, error);
    }
}
