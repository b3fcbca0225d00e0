using System.Text;
using TorveNia.Models;
using TorveNia.Services;
using TorveNia.Stubs;

namespace TorveNia.Tests;

/// <summary>The program's remote client against the remote server stand-in, plain and TLS.</summary>
public sealed class RemoteClientTests
{
    private readonly MelmetraRemoteClient _client = new();

    [Fact]
    public async Task ListsDevicesThenWritesAConfigurationReadBack()
    {
        using var server = RemoteServerStandIn.Start(tls: false);
        var settings = Settings(server);
        var seen = new List<string>();
        var log = new List<string>();

        var list = await _client.ExecuteAsync(settings, ["list"], CancellationToken.None, seen.Add, log.Add);
        var items = list.Where(line => line.StartsWith("item: ", StringComparison.Ordinal)).ToList();
        Assert.Equal(server.Devices.Count, items.Count);
        Assert.All(items, item => Assert.True(item.Split(',').Length >= 11));
        Assert.Equal(list, seen);
        Assert.Contains("REMOTE > login operator", log);
        Assert.DoesNotContain(log, line => line.Contains(server.Password, StringComparison.Ordinal));

        var imei = items[0][6..].Split(',')[0];
        await _client.ExecuteAsync(
            settings,
            [$"writecfg {imei},1", $"item: 2,5,{Convert.ToHexString(Encoding.ASCII.GetBytes("fleet"))}"],
            CancellationToken.None,
            null,
            null);
        var configuration = await _client.ExecuteAsync(settings, [$"readcfg {imei}"], CancellationToken.None, null, null);

        Assert.Equal($"configuration: {server.Devices[0].Configuration.Count}", configuration[0]);
        Assert.Contains($"item: 2,5,{Convert.ToHexString(Encoding.ASCII.GetBytes("fleet"))}", configuration);
    }

    [Fact]
    public async Task WrongPasswordIsRefused()
    {
        using var server = RemoteServerStandIn.Start(tls: false);

        var error = await Assert.ThrowsAsync<InvalidOperationException>(
            () => _client.ExecuteAsync(Settings(server, password: "wrong"), ["list"], CancellationToken.None, null, null));

        Assert.Equal("Remote server: Login refused.", error.Message);
    }

    [Fact]
    public async Task UnknownCertificateNeedsTrustThenItsThumbprintIsAccepted()
    {
        using var server = RemoteServerStandIn.Start(tls: true);

        var trust = await Assert.ThrowsAsync<ServerCertificateTrustRequiredException>(
            () => _client.ExecuteAsync(Settings(server, tls: true), ["list"], CancellationToken.None, null, null));
        Assert.Equal("127.0.0.1", trust.Host);
        Assert.Equal(server.Thumbprint, trust.Thumbprint);
        Assert.Contains("TorveNia remote server stand-in", trust.Subject);

        var list = await _client.ExecuteAsync(
            Settings(server, tls: true, thumbprint: trust.Thumbprint.ToLowerInvariant()),
            ["list"],
            CancellationToken.None,
            null,
            null);
        Assert.Equal(server.Devices.Count, list.Count(line => line.StartsWith("item: ", StringComparison.Ordinal)));
    }

    private static ConnectionSettings Settings(RemoteServerStandIn server, string? password = null, bool tls = false, string thumbprint = "")
        => new()
        {
            ServerAddress = "127.0.0.1",
            ServerPort = server.Port,
            ServerConnectionType = tls ? ConnectionSettings.ConnectionTypeTls : ConnectionSettings.ConnectionTypePlainText,
            ServerTrustedThumbprint = thumbprint,
            ServerUser = server.User,
            ServerPassword = password ?? server.Password,
            RepositoryAddress = "127.0.0.1",
            RepositoryPort = 0,
            RepositoryUser = string.Empty,
            RepositoryPassword = string.Empty,
            BaudRate = 230400
        };
}
