using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using FileServer.Core.Configuration;

namespace FileServer.Core.Networking;

/// <summary>
/// Finds the certificate HTTPS serves: the configured PKCS#12 file, or a self-signed one made here
/// once and kept, so its SHA-256 fingerprint stays the same for clients that pin it.
/// </summary>
public sealed class CertificateManager
{
    /// <summary>
    /// Only keeps the stored key from lying in the clear; the file's real protection is the
    /// per-user data folder.
    /// </summary>
    private const string SelfSignedPassword = "gloss-media-server";

    private static readonly string SelfSignedPath = Path.Combine(SettingsStore.DataDirectory, "server-certificate.pfx");

    /// <summary>Several hosts in one process share the stored file, so making it is serialised.</summary>
    private static readonly object SelfSignedGate = new();

    /// <summary>
    /// Returns the certificate to serve, or null when the configured file cannot be used;
    /// <paramref name="status"/> says which certificate was chosen or why none could be.
    /// </summary>
    public X509Certificate2? Resolve(TlsSettings tls, out string status, IEnumerable<IPAddress>? extraAddresses,
        IEnumerable<string> hostNames)
    {
        if (!string.IsNullOrEmpty(tls.CertificatePath))
            return LoadConfigured(tls, out status);

        var names = new List<string> { "localhost" };
        names.AddRange(hostNames);
        var addresses = new List<IPAddress> { IPAddress.Loopback, IPAddress.IPv6Loopback };
        addresses.AddRange(NetworkInfo.GetLocalAddresses());
        addresses.AddRange(extraAddresses ?? []);

        lock (SelfSignedGate)
        {
            var stored = LoadStored();
            if (stored != null && DateTime.Now < stored.NotAfter && Covers(stored, names, addresses))
            {
                status = $"Using the self-signed certificate kept in {SelfSignedPath}.";
                return stored;
            }
            stored?.Dispose();

            Directory.CreateDirectory(SettingsStore.DataDirectory);
            File.WriteAllBytes(SelfSignedPath, CreateSelfSigned(names, addresses));
            status = $"Made a new self-signed certificate in {SelfSignedPath}.";
            return LoadStored();
        }
    }

    private static X509Certificate2? LoadConfigured(TlsSettings tls, out string status)
    {
        if (!File.Exists(tls.CertificatePath))
        {
            status = $"certificate file not found: {tls.CertificatePath}";
            return null;
        }
        X509Certificate2 certificate;
        try
        {
            certificate = X509CertificateLoader.LoadPkcs12FromFile(tls.CertificatePath, tls.CertificatePassword);
        }
        catch (CryptographicException ex)
        {
            status = $"the certificate file could not be opened (wrong password or not PKCS#12): {ex.Message}";
            return null;
        }
        if (!certificate.HasPrivateKey)
        {
            certificate.Dispose();
            status = $"the certificate in {tls.CertificatePath} has no private key.";
            return null;
        }
        status = $"Using the certificate from {tls.CertificatePath}.";
        return certificate;
    }

    /// <summary>The kept self-signed certificate, or null when there is none or it cannot be read.</summary>
    private static X509Certificate2? LoadStored()
    {
        if (!File.Exists(SelfSignedPath)) return null;
        try
        {
            var certificate = X509CertificateLoader.LoadPkcs12FromFile(SelfSignedPath, SelfSignedPassword);
            if (certificate.HasPrivateKey) return certificate;
            certificate.Dispose();
        }
        catch (CryptographicException)
        {
        }
        return null;
    }

    private static bool Covers(X509Certificate2 certificate, IEnumerable<string> names, IEnumerable<IPAddress> addresses)
    {
        var san = SubjectAltNames(certificate);
        if (san == null) return false;
        var dnsNames = san.EnumerateDnsNames().ToHashSet(StringComparer.OrdinalIgnoreCase);
        var ipAddresses = san.EnumerateIPAddresses().ToHashSet();
        return names.All(dnsNames.Contains) && addresses.All(ipAddresses.Contains);
    }

    /// <summary>A PKCS#12 file holding a new self-signed server certificate for the given names and addresses.</summary>
    private static byte[] CreateSelfSigned(IReadOnlyList<string> names, IReadOnlyList<IPAddress> addresses)
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest($"CN={names[^1]}", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var san = new SubjectAlternativeNameBuilder();
        foreach (string name in names.Distinct(StringComparer.OrdinalIgnoreCase)) san.AddDnsName(name);
        foreach (var address in addresses.Distinct()) san.AddIpAddress(address);
        request.CertificateExtensions.Add(san.Build());
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(
            X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, true));
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(
            [new Oid("1.3.6.1.5.5.7.3.1", "Server Authentication")], false));
        // 825 days is the longest validity Apple platforms accept for a server certificate.
        var now = DateTimeOffset.UtcNow;
        using var certificate = request.CreateSelfSigned(now.AddDays(-1), now.AddDays(825));
        return certificate.Export(X509ContentType.Pkcs12, SelfSignedPassword);
    }

    private static X509SubjectAlternativeNameExtension? SubjectAltNames(X509Certificate2 certificate) =>
        certificate.Extensions.OfType<X509SubjectAlternativeNameExtension>().FirstOrDefault();

    /// <summary>What the certificate says about itself; Thumbprint is the SHA-256 fingerprint clients pin.</summary>
    public static CertificateInfo Describe(X509Certificate2 certificate)
    {
        var san = SubjectAltNames(certificate);
        List<string> altNames = san == null ? []
            : [.. san.EnumerateDnsNames(), .. san.EnumerateIPAddresses().Select(address => address.ToString())];
        return new CertificateInfo(
            certificate.Subject,
            certificate.GetCertHashString(HashAlgorithmName.SHA256),
            certificate.NotBefore.ToUniversalTime(),
            certificate.NotAfter.ToUniversalTime(),
            certificate.SubjectName.RawData.AsSpan().SequenceEqual(certificate.IssuerName.RawData),
            altNames);
    }

    /// <summary>The DER form of the public certificate alone, never its private key.</summary>
    public static byte[] ExportPublicCertificate(X509Certificate2 certificate) => certificate.Export(X509ContentType.Cert);
}
