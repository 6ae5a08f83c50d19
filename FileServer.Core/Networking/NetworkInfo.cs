using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace FileServer.Core.Networking;

/// <summary>This machine's addresses as a client on the LAN or the internet would reach them.</summary>
public static class NetworkInfo
{
    /// <summary>Usable non-loopback IPv4 addresses of the interfaces that are up.</summary>
    public static IReadOnlyList<IPAddress> GetLocalAddresses() => UsableInterfaces()
        .SelectMany(nic => nic.GetIPProperties().UnicastAddresses)
        .Select(unicast => unicast.Address)
        .Where(IsUsable)
        .Distinct()
        .ToList();

    /// <summary>The address on the interface with the default route, else the first local one, else localhost.</summary>
    public static IPAddress GetPrimaryLocalAddress()
    {
        var routed = UsableInterfaces()
            .Where(nic => nic.GetIPProperties().GatewayAddresses.Any(gateway => gateway.Address.AddressFamily == AddressFamily.InterNetwork))
            .SelectMany(nic => nic.GetIPProperties().UnicastAddresses)
            .Select(unicast => unicast.Address)
            .FirstOrDefault(IsUsable);
        return routed ?? GetLocalAddresses().FirstOrDefault() ?? IPAddress.Loopback;
    }

    /// <summary>
    /// Asks a plain-text address service. Any failure, a time-out of a few seconds or an unparsable
    /// answer gives null.
    /// </summary>
    public static async Task<IPAddress?> DetectExternalAddressAsync(string serviceUrl, CancellationToken cancellationToken)
    {
        try
        {
            using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
            string answer = await client.GetStringAsync(serviceUrl, cancellationToken).ConfigureAwait(false);
            return IPAddress.TryParse(answer.Trim(), out var address) ? address : null;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or InvalidOperationException
                                       or UriFormatException or NotSupportedException)
        {
            return null;
        }
    }

    private static IEnumerable<NetworkInterface> UsableInterfaces() => NetworkInterface.GetAllNetworkInterfaces()
        .Where(nic => nic.OperationalStatus == OperationalStatus.Up && nic.NetworkInterfaceType != NetworkInterfaceType.Loopback);

    private static bool IsUsable(IPAddress address) =>
        address.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(address)
        && !address.ToString().StartsWith("169.254.", StringComparison.Ordinal);
}
