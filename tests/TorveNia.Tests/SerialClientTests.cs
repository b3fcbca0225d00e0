/*
 * Opens MelmetraSerialClient on the DeviceStandIn port at 230400 baud and checks two edge cases.
 * An empty parameter list reads as an empty result, and a device that stops answering makes
 * GetImeiAsync throw TimeoutException.
 */
using TorveNia.Services;
using TorveNia.Stubs;

namespace TorveNia.Tests;

/// <summary>The program's serial client against the device stand-in on its pseudo-terminal.</summary>
public sealed class SerialClientTests : IDisposable
{
    private readonly DeviceStandIn _device = DeviceStandIn.Start();

    public void Dispose() => _device.Dispose();

    [Fact]
    public async Task EmptyListReadsAsEmpty()
    {
        _device.Parameters.Clear();
        // The device state is set before the client opens, and await using disposes the client
        // before Dispose stops the device.
        await using var client = new MelmetraSerialClient(_device.PortPath, 230400);

        Assert.Empty(await client.ReadParameterListAsync(CancellationToken.None));
    }

    [Fact]
    public async Task SilentDeviceTimesOut()
    {
        _device.Responding = false;
        await using var client = new MelmetraSerialClient(_device.PortPath, 230400);

        var error = await Assert.ThrowsAsync<TimeoutException>(() => client.GetImeiAsync(CancellationToken.None));

        Assert.Equal("Device not respond.", error.Message);
    }
}
