/*
 * Immutable connection details for a device server and a repository, plus a baud rate; TLS is
 * chosen by a connection type string.
 */
namespace TorveNia.Models;

public sealed class ConnectionSettings
{
    public const string ConnectionTypePlainText = "PlainText";
    public const string ConnectionTypeTls = "Tls";

    public required string ServerAddress { get; init; }
    public required int ServerPort { get; init; }
    public required string ServerConnectionType { get; init; }
    public required string ServerTrustedThumbprint { get; init; }
    public required string ServerUser { get; init; }
    public required string ServerPassword { get; init; }
    public required string RepositoryAddress { get; init; }
    public required int RepositoryPort { get; init; }
    public required string RepositoryUser { get; init; }
    public required string RepositoryPassword { get; init; }
    public required int BaudRate { get; init; }
    /// <summary>
    /// The comparison ignores case, so "tls" or "TLS" turns TLS on, and any other value, including
    /// "PlainText", means plain text.
    /// </summary>
    public bool UseServerTls => string.Equals(ServerConnectionType, ConnectionTypeTls, StringComparison.OrdinalIgnoreCase);
}
