/*
 * Holds a server certificate with the authority certificate's bytes and fingerprint; disposing
 * releases only the server certificate, as the other members need no disposal.
 */
using System.Security.Cryptography.X509Certificates;

namespace Mitania.LiveCanvas;

internal sealed class LiveCanvasHttpsCertificateBundle : IDisposable
{
    public required X509Certificate2 ServerCertificate { get; init; }
    public required byte[] AuthorityCertificateBytes { get; init; }
    public required string AuthorityFingerprint { get; init; }
    public bool AuthorityCreated { get; init; }

    public void Dispose()
    {
        ServerCertificate.Dispose();
    }
}
