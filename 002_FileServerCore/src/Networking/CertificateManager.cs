using System.Net;
using System.Security.Cryptography.X509Certificates;
using FileServer.Core.Configuration;

namespace FileServer.Core.Networking;

// SKELETON: compiles only; the HTTPS issue fills it in.
public sealed class CertificateManager
{
    public X509Certificate2? Resolve(TlsSettings tls, out string status, IEnumerable<IPAddress>? extraAddresses,
        IEnumerable<string> hostNames)
    {
        status = "not implemented";
        return null;
    }
    public static CertificateInfo Describe(X509Certificate2 certificate) => throw new NotImplementedException();
    public static byte[] ExportPublicCertificate(X509Certificate2 certificate) => throw new NotImplementedException();
}
