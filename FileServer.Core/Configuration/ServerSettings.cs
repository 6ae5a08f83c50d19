using System.Security.Cryptography;
using System.Text.Json.Serialization;

namespace FileServer.Core.Configuration;

/// <summary>
/// Root configuration object persisted to settings.json.
/// Designed so the WPF front end mutates this object and calls Core, rather than
/// Core shelling out to the front end.
/// </summary>
public sealed class ServerSettings
{
    /// <summary>
    /// A fresh GUID in "N" form (32 hex digits) is assigned on construction; deserialisation
    /// overwrites it when the file has one, and Load checks separately whether the key was present.
    /// </summary>
    public string InstallationId { get; set; } = NewInstallationId();

    /// <summary>
    /// Relies on InstallationId being at least 12 characters, which EnsureValidInstallationId
    /// guarantees by forcing the 32-character "N" form.
    /// </summary>
    [JsonIgnore]
    public string InstallationShortId => InstallationId[..12];

    // Version 1 exposed a single shared port. Keep these for deserialisation only.
    [JsonPropertyName("port")]
    public int? LegacyPort { get; set; }

    /// <summary>
    /// Nullable so that null means "absent from the file"; MigrateLegacyEndpoints treats any
    /// non-null value as a version 1 layout.
    /// </summary>
    [JsonPropertyName("enableUpnp")]
    public bool? LegacyEnableUpnp { get; set; }

    public EndpointSettings Http { get; set; } = new() { Enabled = true, Port = 8420 };
    public EndpointSettings Https { get; set; } = new() { Enabled = false, Port = 8443 };

    /// <summary>
    /// HTTPS wins whenever it is enabled, even if HTTP is enabled too.
    /// </summary>
    [JsonIgnore]
    public EndpointSettings PrimaryEndpoint => Https.Enabled ? Https : Http;

    [JsonIgnore]
    public string PrimaryScheme => Https.Enabled ? "https" : "http";

    [JsonIgnore]
    public int PrimaryPort => PrimaryEndpoint.Port;

    [JsonIgnore]
    public IEnumerable<(string Scheme, EndpointSettings Endpoint)> EnabledEndpoints
    {
        get
        {
            // HTTPS is yielded first so callers taking the first entry agree with PrimaryEndpoint.
            if (Https.Enabled) yield return ("https", Https);
            if (Http.Enabled) yield return ("http", Http);
        }
    }

    public string BindAddress { get; set; } = "0.0.0.0";

    /// <summary>
    /// True for the IPv4 or IPv6 any-address, and for an unparsable address, since the listener
    /// then falls back to all interfaces.
    /// </summary>
    [JsonIgnore]
    public bool BindsAllAddresses => !System.Net.IPAddress.TryParse(BindAddress, out var address)
        || address.Equals(System.Net.IPAddress.Any) || address.Equals(System.Net.IPAddress.IPv6Any);

    public string ServerName { get; set; } = "Gloss Media Server";

    /// <summary>
    /// Returns true when anything changed so the caller can persist the upgraded layout. Afterwards
    /// every legacy field, top-level and Tls, is null.
    /// </summary>
    public bool MigrateLegacyEndpoints()
    {
        bool hasLegacyPort = LegacyPort.HasValue || LegacyEnableUpnp.HasValue;
        // Stray Tls legacy values without a legacy port carry no endpoint information, so they are
        // dropped without touching Http or Https.
        if (!hasLegacyPort && (Tls.LegacyEnabled.HasValue || Tls.LegacyAlsoServeHttp.HasValue || Tls.LegacyHttpPort.HasValue))
        {
            Tls.ClearLegacyValues();
            return true;
        }

        if (!hasLegacyPort)
        {
            return false;
        }

        // Falls back to 8420 when only enableUpnp was stored, matching the current Http default.
        int legacyPort = LegacyPort ?? 8420;
        bool legacyUpnp = LegacyEnableUpnp ?? false;

        if (Tls.LegacyEnabled == true)
        {
            // The old single port becomes the HTTPS port and keeps its UPnP choice; the HTTP side
            // never gets UPnP.
            Https = new EndpointSettings { Enabled = true, Port = legacyPort, EnableUpnp = legacyUpnp };
            // Version 1 could serve HTTPS while also leaving HTTP on the next port.
            // Preserve that only when the old flag proves it; older builds defaulted to false.
            Http = new EndpointSettings
            {
                Enabled = Tls.LegacyAlsoServeHttp == true,
                Port = Tls.LegacyHttpPort ?? legacyPort + 1,
                EnableUpnp = false
            };
        }
        else
        {
            // Without old TLS the single port maps to HTTP, and HTTPS is reset to its disabled
            // default on 8443.
            Http = new EndpointSettings { Enabled = true, Port = legacyPort, EnableUpnp = legacyUpnp };
            Https = new EndpointSettings { Enabled = false, Port = 8443, EnableUpnp = false };
        }

        LegacyPort = null;
        LegacyEnableUpnp = null;
        Tls.ClearLegacyValues();
        return true;
    }

    /// <summary>PBKDF2 hash of the access password. Empty means not yet configured.</summary>
    public string? PasswordHash { get; set; }

    /// <summary>Secret used to sign viewer and stream tokens; independent of the password lifecycle.</summary>
    public string? TokenSigningKey { get; set; }

    /// <summary>
    /// Returns true when a new key had to be generated. A key is kept only if it decodes as Base64
    /// to exactly 32 bytes; anything else, including invalid Base64, is replaced.
    /// </summary>
    public bool EnsureValidTokenSigningKey()
    {
        if (!string.IsNullOrWhiteSpace(TokenSigningKey))
        {
            try
            {
                if (Convert.FromBase64String(TokenSigningKey).Length == 32)
                {
                    return false;
                }
            }
            catch (FormatException)
            {
            }
        }

        // A new key invalidates every token signed with the old one.
        TokenSigningKey = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
        return true;
    }

    private static string NewInstallationId() => Guid.NewGuid().ToString("N");

    /// <summary>
    /// Returns true when the id changed. A parsable GUID in another case is rewritten to lowercase
    /// "N" form; anything unparsable, including null, gets a new id.
    /// </summary>
    public bool EnsureValidInstallationId()
    {
        if (Guid.TryParseExact(InstallationId, "N", out Guid value))
        {
            string normalised = value.ToString("N");
            if (InstallationId == normalised)
            {
                return false;
            }

            InstallationId = normalised;
            return true;
        }

        InstallationId = NewInstallationId();
        return true;
    }
    public int SessionLifetimeHours { get; set; } = 24;

    /// <summary>
    /// How long a streamed/downloaded URL stays valid after issue. Stateless tokens cannot
    /// be revoked individually, so this — not the session — bounds how long a shared
    /// playback link remains usable.
    /// </summary>
    public int PlaybackTokenHours { get; set; } = 12;

    public List<ShareDefinition> Shares { get; set; } = new();

    /// <summary>When true, viewers may upload/delete/rename. Off by default.</summary>
    public bool AllowWrite { get; set; }

    public bool EnableFirewallRule { get; set; } = true;
    public bool EnableMdns { get; set; } = true;

    public bool AutoStartServer { get; set; }
    public bool StartMinimisedToTray { get; set; }
    public bool MinimiseToTrayOnClose { get; set; } = true;

    public TlsSettings Tls { get; set; } = new();

    public TranscodeSettings Transcode { get; set; } = new();

    public UpnpSettings Upnp { get; set; } = new();
}

public sealed class UpnpSettings
{
    /// <summary>A plain-text "what is my address" service, asked for the public address.</summary>
    public string ExternalAddressService { get; set; } = "https://api.ipify.org";
}

/// <summary>
/// Id is 12 lowercase hex digits taken from a GUID; uniqueness across Shares is not checked here.
/// </summary>
public sealed class ShareDefinition
{
    /// <summary>Stable identifier; the display name can change without breaking clients.</summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("n")[..12];

    public string Name { get; set; } = "";
    public string Path { get; set; } = "";
    public bool Enabled { get; set; } = true;
    public bool AllowWrite { get; set; }
}

public sealed class EndpointSettings
{
    public bool Enabled { get; set; }
    public int Port { get; set; }
    public bool EnableUpnp { get; set; }
}

public sealed class TlsSettings
{
    /// <summary>Earlier configurations stored this as tls.enabled.</summary>
    [JsonPropertyName("enabled")]
    public bool? LegacyEnabled { get; set; }

    /// <summary>Earlier HTTPS builds could serve both protocols side by side.</summary>
    [JsonPropertyName("alsoServeHttp")]
    public bool? LegacyAlsoServeHttp { get; set; }

    /// <summary>The old opposite-protocol listener port.</summary>
    [JsonPropertyName("httpPort")]
    public int? LegacyHttpPort { get; set; }

    /// <summary>
    /// Called by migration once the old values have been applied or discarded; WhenWritingNull then
    /// drops them from the saved file.
    /// </summary>
    public void ClearLegacyValues()
    {
        LegacyEnabled = null;
        LegacyAlsoServeHttp = null;
        LegacyHttpPort = null;
    }

    public string CertificatePath { get; set; } = "";
    public string CertificatePassword { get; set; } = "";
}

public sealed class TranscodeSettings
{
    /// <summary>Empty means "look on PATH, then in {DataDirectory}/tools".</summary>
    public string FfmpegPath { get; set; } = "";

    public string FfprobePath { get; set; } = "";

    /// <summary>"auto", "nvenc", "quicksync", "amf", "vaapi", "software".</summary>
    public string PreferredHardware { get; set; } = "auto";

    /// <summary>"h264" or "hevc".</summary>
    public string PreferredCodec { get; set; } = "h264";

    public string DefaultQuality { get; set; } = "720p-3000";
    public int SegmentSeconds { get; set; } = 4;
    public int MaxConcurrentTranscodes { get; set; } = 4;
    public int ThumbnailCacheMaxMegabytes { get; set; } = 512;
    public int ThumbnailCacheMaxAgeDays { get; set; } = 30;

    [JsonIgnore]
    public bool HasExplicitFfmpeg => !string.IsNullOrWhiteSpace(FfmpegPath);

    public string? CachedEncoder { get; set; }
    public int? CachedEncoderMaxHeight { get; set; }
}
