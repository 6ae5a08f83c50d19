using Makaretu.Dns;

namespace FileServer.Core.Networking;

/// <summary>
/// Announces the server on the local network over multicast DNS as a <c>_goldenfs._tcp</c> service
/// and, while announcing, answers for the installation's stable <c>.local</c> host name.
/// </summary>
public sealed class MdnsAdvertiser : IDisposable
{
    private const string ServiceType = "_goldenfs._tcp";
    /// <summary>The API version carried in TXT; the same value /api/meta reports.</summary>
    private const string ApiVersion = "1.0";

    private MulticastService? _multicast;
    private ServiceDiscovery? _discovery;
    private ServiceProfile? _profile;

    public bool IsAdvertising { get; private set; }
    public string? InstanceName { get; private set; }
    public string? HostName { get; private set; }

    /// <summary>
    /// The <c>.local</c> host name of this installation. It depends only on the installation id, so the
    /// certificate made before the advertiser starts names the host the advertiser later answers for.
    /// </summary>
    public static string GetStableHostName(string installationId) => $"gfs-{installationId[..12]}.local";

    /// <summary>
    /// Announces the instance named after the server on <paramref name="port"/>, with TXT records for
    /// the scheme, API version and transcoding, and the host name with this machine's addresses.
    /// A failure to open the multicast socket is returned as the message, not thrown.
    /// </summary>
    public string Start(string serverName, string installationId, int port, bool https, bool transcodingAvailable)
    {
        Stop();
        string hostName = GetStableHostName(installationId);
        // The server name is one DNS label even when it contains dots.
        var profile = new ServiceProfile { InstanceName = new DomainName([serverName]), ServiceName = ServiceType, HostName = hostName };
        profile.Resources.Add(new SRVRecord { Name = profile.FullyQualifiedName, Port = (ushort)port, Target = hostName });
        profile.Resources.Add(new TXTRecord
        {
            Name = profile.FullyQualifiedName,
            Strings = [$"scheme={(https ? "https" : "http")}", $"api={ApiVersion}", $"transcoding={(transcodingAvailable ? "true" : "false")}"]
        });
        foreach (var address in MulticastService.GetIPAddresses())
            profile.Resources.Add(AddressRecord.Create(hostName, address));

        var multicast = new MulticastService();
        var discovery = new ServiceDiscovery(multicast);
        // Start logs and swallows a socket failure; interfaces are reported only once the socket is open.
        bool opened = false;
        multicast.NetworkInterfaceDiscovered += (_, _) => opened = true;
        multicast.Start();
        if (!opened)
        {
            discovery.Dispose();
            multicast.Dispose();
            return "mDNS announcement failed: the multicast socket could not be opened on any network interface.";
        }
        discovery.Advertise(profile);
        discovery.Announce(profile);
        (_multicast, _discovery, _profile) = (multicast, discovery, profile);
        (IsAdvertising, InstanceName, HostName) = (true, serverName, hostName);
        return $"Announcing \"{serverName}\" as {ServiceType} on port {port}; host name {hostName}.";
    }

    /// <summary>Sends the goodbye for the instance and closes the multicast socket.</summary>
    public void Stop()
    {
        if (_profile != null) _discovery?.Unadvertise(_profile);
        _discovery?.Dispose();
        _multicast?.Dispose();
        (_multicast, _discovery, _profile) = (null, null, null);
        (IsAdvertising, InstanceName, HostName) = (false, null, null);
    }

    public void Dispose() => Stop();
}
