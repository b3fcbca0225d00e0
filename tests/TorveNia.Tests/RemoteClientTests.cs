/*
 * Runs MelmetraRemoteClient.ExecuteAsync with the "list" command against RemoteServerStandIn. A
 * wrong password must fail the login. Over TLS, an unknown certificate must first raise
 * ServerCertificateTrustRequiredException with its host, thumbprint and subject; the same call
 * then succeeds once that thumbprint is set as trusted.
 */
using TorveNia.Models;
using TorveNia.Services;
using TorveNia.Stubs;

namespace TorveNia.Tests;

/// <summary>The program's remote client against the remote server stand-in, plain and TLS.</summary>
public sealed class RemoteClientTests
{
    private readonly MelmetraRemoteClient _client = new();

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
        // The exception carries what a trust prompt needs: the address connected to, the
        // certificate's thumbprint and its subject.
        Assert.Equal("127.0.0.1", trust.Host);
        Assert.Equal(server.Thumbprint, trust.Thumbprint);
        Assert.Contains("TorveNia remote server stand-in", trust.Subject);

        // The thumbprint is passed lower-cased, so the match must not depend on case.
        var list = await _client.ExecuteAsync(
            Settings(server, tls: true, thumbprint: trust.Thumbprint.ToLowerInvariant()),
            ["list"],
            CancellationToken.None,
            null,
            null);
        // Each device on the server comes back as exactly one line starting with "item: ".
        Assert.Equal(server.Devices.Count, list.Count(line => line.StartsWith("item: ", StringComparison.Ordinal)));
    }

    /// <summary>
    /// The repository fields are empty with port 0, because only the server part is used.
    /// </summary>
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
