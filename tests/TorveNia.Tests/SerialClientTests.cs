using System.Text;
using TorveNia.Services;
using TorveNia.Stubs;

namespace TorveNia.Tests;

/// <summary>The program's serial client against the device stand-in on its pseudo-terminal.</summary>
public sealed class SerialClientTests : IDisposable
{
    private readonly DeviceStandIn _device = DeviceStandIn.Start();

    public void Dispose() => _device.Dispose();

    [Fact]
    public async Task ReadsImeiAndTheThreeLists()
    {
        await using var client = new MelmetraSerialClient(_device.PortPath, 230400);

        Assert.Equal(_device.Imei, await client.GetImeiAsync(CancellationToken.None));
        var configuration = await client.ReadConfigurationListAsync(CancellationToken.None);
        var firmware = await client.ReadFirmwareListAsync(CancellationToken.None);
        var parameters = await client.ReadParameterListAsync(CancellationToken.None);

        Assert.Equal(_device.Configuration.Select(record => record.Pid), configuration.Select(block => block.Pid));
        Assert.Equal(_device.Configuration.Select(record => (ushort)record.Payload.Length), configuration.Select(block => block.Length));
        Assert.Equal(_device.Configuration[0].Payload, configuration[0].Payload);
        Assert.Equal(_device.Firmware.Select(record => record.Pid), firmware.Select(block => block.Pid));
        Assert.Equal(_device.Parameters.Count, parameters.Count);
    }

    [Fact]
    public async Task EmptyListReadsAsEmpty()
    {
        _device.Parameters.Clear();
        await using var client = new MelmetraSerialClient(_device.PortPath, 230400);

        Assert.Empty(await client.ReadParameterListAsync(CancellationToken.None));
    }

    [Fact]
    public async Task WritesThenDeletesAConfigurationRecord()
    {
        await using var client = new MelmetraSerialClient(_device.PortPath, 230400);

        await client.WriteConfigurationAsync(0x0030, Encoding.ASCII.GetBytes("fleet"), CancellationToken.None);
        var written = await client.ReadConfigurationListAsync(CancellationToken.None);
        Assert.Equal("fleet", Encoding.ASCII.GetString(written.Single(block => block.Pid == 0x0030).Payload));

        await client.DeleteConfigurationAsync(0x0030, 5, CancellationToken.None);
        var afterDelete = await client.ReadConfigurationListAsync(CancellationToken.None);
        Assert.DoesNotContain(afterDelete, block => block.Pid == 0x0030);
        Assert.Equal(written.Count - 1, afterDelete.Count);
    }

    [Fact]
    public async Task UploadsFirmwareAndReportsProgress()
    {
        var image = Enumerable.Range(0, 700).Select(value => (byte)(value * 7)).ToArray();
        var reported = new List<double>();
        await using var client = new MelmetraSerialClient(_device.PortPath, 230400);

        await client.WriteFirmwareAsync(image, 6, CancellationToken.None, new SyncProgress(reported.Add));

        var installed = _device.InstalledFirmware!;
        Assert.Equal(768, installed.Length);
        Assert.Equal(image, installed[..700]);
        Assert.All(installed[700..], value => Assert.Equal(0xFF, value));
        Assert.Equal([0, 25, 50, 75, 100], reported);
    }

    [Fact]
    public async Task UploadsDallasDataCheckedByItsCrc()
    {
        var data = Encoding.ASCII.GetBytes("0123456789ABCDEF;driver-keys;" + new string('x', 300));
        await using var client = new MelmetraSerialClient(_device.PortPath, 230400);

        await client.WriteDallasAsync(data, System.IO.Hashing.Crc32.HashToUInt32(data), 10, CancellationToken.None);
        Assert.Equal(data, _device.InstalledDallas);

        var refused = await Assert.ThrowsAsync<InvalidOperationException>(
            () => client.WriteDallasAsync(data, 12345, 10, CancellationToken.None));
        Assert.Equal($"Device rejected Dallas checksum with code {DeviceStandIn.ErrorChecksum}.", refused.Message);
    }

    [Fact]
    public async Task ClearsBlackBoxAndSettingsOnlyForItsOwnImei()
    {
        await using var client = new MelmetraSerialClient(_device.PortPath, 230400);
        await client.WriteConfigurationAsync(0x0030, [1, 2], CancellationToken.None);

        var refused = await Assert.ThrowsAsync<InvalidOperationException>(
            () => client.FormatDataAsync("000000000000000", false, CancellationToken.None));
        Assert.Equal($"Device rejected blackbox clear with code {DeviceStandIn.ErrorWrongImei}.", refused.Message);
        Assert.NotEqual(0, _device.BlackBoxRecords);

        await client.FormatDataAsync(_device.Imei, false, CancellationToken.None);
        Assert.Equal(0, _device.BlackBoxRecords);
        await client.FormatDataAsync(_device.Imei, true, CancellationToken.None);
        Assert.DoesNotContain(_device.Configuration, record => record.Pid == 0x0030);
    }

    [Fact]
    public async Task SilentDeviceTimesOut()
    {
        _device.Responding = false;
        await using var client = new MelmetraSerialClient(_device.PortPath, 230400);

        var error = await Assert.ThrowsAsync<TimeoutException>(() => client.GetImeiAsync(CancellationToken.None));

        Assert.Equal("Device not respond.", error.Message);
    }

    /// <summary>Reports on the caller's thread, so the values arrive in order.</summary>
    private sealed class SyncProgress(Action<double> report) : IProgress<double>
    {
        public void Report(double value) => report(value);
    }
}
