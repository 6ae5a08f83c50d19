namespace FileServer.Core.Networking;

/// <summary>What the currently bound certificate says about itself.</summary>
public sealed record CertificateInfo(
    string Subject,
    string Thumbprint,
    DateTimeOffset NotBefore,
    DateTimeOffset NotAfter,
    bool SelfSigned,
    IReadOnlyList<string> SubjectAltNames)
{
    /// <summary>
    /// Both checks read the clock on every access, so the result changes over time without the
    /// record changing.
    /// </summary>
    public bool IsExpired => DateTimeOffset.UtcNow > NotAfter;

    /// <summary>True within 14 days of expiry.</summary>
    public bool ExpiresSoon => DateTimeOffset.UtcNow > NotAfter - TimeSpan.FromDays(14);
}
