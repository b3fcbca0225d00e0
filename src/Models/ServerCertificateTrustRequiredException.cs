/*
 * Thrown when a TLS server certificate needs confirmation from the user. It carries the host,
 * subject and thumbprint to show for that decision.
 */
namespace TorveNia.Models;

public sealed class ServerCertificateTrustRequiredException : Exception
{
    public ServerCertificateTrustRequiredException(string host, string subject, string thumbprint)
        : base($"TLS server certificate for {host} requires trust confirmation.")
    {
        Host = host;
        Subject = subject;
        Thumbprint = thumbprint;
    }

    public string Host { get; }
    public string Subject { get; }
    public string Thumbprint { get; }
}
