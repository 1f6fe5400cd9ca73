using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Mitania.LiveCanvas;

/// <summary>
/// Keeps one local certificate authority for the Remote (created once, stored in the user's local
/// data folder) and issues a fresh server certificate for localhost and the PC's addresses at each
/// start. The phone installs the authority once; later server certificates are trusted through it.
/// </summary>
internal static class LiveCanvasHttpsCertificateManager
{
    private const string AuthorityFileName = "remote-ca.pfx";

    private static string FolderPath
    {
        get
        {
            var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            var folder = Path.Combine(string.IsNullOrWhiteSpace(local) ? Path.GetTempPath() : local, "Mitania", "Remote");
            Directory.CreateDirectory(folder);
            return folder;
        }
    }

    public static LiveCanvasHttpsCertificateBundle Create(IReadOnlyList<string> localAddresses)
    {
        var authorityPath = Path.Combine(FolderPath, AuthorityFileName);
        var created = false;
        using var authority = LoadAuthority(authorityPath) ?? CreateAuthority(authorityPath, out created);

        using var serverKey = RSA.Create(2048);
        var request = new CertificateRequest("CN=Mitania Remote", serverKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddDnsName("localhost");
        names.AddIpAddress(IPAddress.Loopback);
        foreach (var address in localAddresses ?? Array.Empty<string>())
        {
            if (IPAddress.TryParse(address, out var ip))
            {
                names.AddIpAddress(ip);
            }
        }

        request.CertificateExtensions.Add(names.Build());
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, true));
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
        request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));
        request.CertificateExtensions.Add(X509AuthorityKeyIdentifierExtension.CreateFromCertificate(authority, true, false));

        // Browsers refuse server certificates valid for more than 398 days.
        var notBefore = DateTimeOffset.UtcNow.AddDays(-1);
        var notAfter = DateTimeOffset.UtcNow.AddDays(365);
        if (notAfter > authority.NotAfter)
        {
            notAfter = authority.NotAfter;
        }

        using var issued = request.Create(authority, notBefore, notAfter, RandomNumberGenerator.GetBytes(16));
        using var withKey = issued.CopyWithPrivateKey(serverKey);
        // A round trip through PKCS#12 gives a certificate whose key SslStream can use on every
        // platform.
        var serverCertificate = X509CertificateLoader.LoadPkcs12(withKey.Export(X509ContentType.Pfx), null);

        return new LiveCanvasHttpsCertificateBundle
        {
            ServerCertificate = serverCertificate,
            AuthorityCertificateBytes = authority.Export(X509ContentType.Cert),
            AuthorityFingerprint = FormatFingerprint(SHA256.HashData(authority.RawData)),
            AuthorityCreated = created
        };
    }

    /// <summary>
    /// A missing, unreadable or nearly expired authority gives null, and a new one is made.
    /// </summary>
    private static X509Certificate2? LoadAuthority(string path)
    {
        if (!File.Exists(path))
        {
            return null;
        }

        try
        {
            var certificate = X509CertificateLoader.LoadPkcs12FromFile(path, null, X509KeyStorageFlags.Exportable);
            if (certificate.HasPrivateKey && certificate.NotAfter > DateTime.Now.AddDays(30))
            {
                return certificate;
            }

            certificate.Dispose();
        }
        catch (CryptographicException)
        {
        }

        return null;
    }

    private static X509Certificate2 CreateAuthority(string path, out bool created)
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=Mitania Remote CA, O=Mitania", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, true, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
        request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));
        using var authority = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(10));
        var pfx = authority.Export(X509ContentType.Pfx);
        var temporaryPath = path + ".tmp";
        File.WriteAllBytes(temporaryPath, pfx);
        File.Move(temporaryPath, path, overwrite: true);
        created = true;
        return X509CertificateLoader.LoadPkcs12(pfx, null, X509KeyStorageFlags.Exportable);
    }

    private static string FormatFingerprint(byte[] hash)
        => string.Join(":", hash.Select(value => value.ToString("X2", System.Globalization.CultureInfo.InvariantCulture)));
}
