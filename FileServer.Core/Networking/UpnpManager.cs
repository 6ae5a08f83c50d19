using System.Net;
using System.Net.Sockets;
using Mono.Nat;

namespace FileServer.Core.Networking;

/// <summary>
/// A router port mapping as last reported; ExternalAddress and ExternalPort are set once Mapped.
/// </summary>
public sealed record UpnpStatus(UpnpState State, string Message, IPAddress? ExternalAddress = null, int? ExternalPort = null);

/// <summary>
/// Asks the router, over UPnP or NAT-PMP (Mono.Nat), to forward one TCP port, and removes that
/// mapping again. Every status change is raised through <see cref="StatusChanged"/>.
/// </summary>
public sealed class UpnpManager : IAsyncDisposable
{
    /// <summary>How long a search waits for a router to answer before NoRouterFound.</summary>
    private static readonly TimeSpan SearchTimeout = TimeSpan.FromSeconds(8);

    private INatDevice? _device;
    private Mapping? _mapping;

    public event Action<UpnpStatus>? StatusChanged;
    public UpnpStatus Status { get; private set; } = new(UpnpState.Disabled, "Port forwarding is off.");

    /// <summary>
    /// Finds a router and maps public TCP <paramref name="port"/> to the same local port, ending
    /// Mapped, NoRouterFound or Failed with the router's reason.
    /// </summary>
    public async Task<UpnpStatus?> MapPortAsync(int port, string installationId, CancellationToken cancellationToken)
    {
        SetStatus(new UpnpStatus(UpnpState.Searching, "Looking for a UPnP or NAT-PMP router..."));
        var device = await FindRouterAsync(cancellationToken).ConfigureAwait(false);
        if (device == null)
        {
            return SetStatus(new UpnpStatus(UpnpState.NoRouterFound,
                $"No router answered a UPnP or NAT-PMP search within {SearchTimeout.TotalSeconds:0} seconds."));
        }

        try
        {
            var mapping = await device.CreatePortMapAsync(new Mapping(Protocol.Tcp, port, port, 0,
                $"Gloss Media Server {installationId}")).ConfigureAwait(false);
            (_device, _mapping) = (device, mapping);
            var external = await device.GetExternalIPAsync().ConfigureAwait(false);
            return SetStatus(new UpnpStatus(UpnpState.Mapped,
                $"The router forwards {external}:{mapping.PublicPort} to local TCP {port}.", external, mapping.PublicPort));
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return SetStatus(new UpnpStatus(UpnpState.Failed, $"The router did not map TCP {port}: {Reason(ex)}"));
        }
    }

    /// <summary>Removes the mapping this manager made, if any, and returns to Disabled.</summary>
    public async Task UnmapPortAsync()
    {
        string message = "Port forwarding is off.";
        if (_device is { } device && _mapping is { } mapping)
        {
            (_device, _mapping) = (null, null);
            try
            {
                await device.DeletePortMapAsync(mapping).ConfigureAwait(false);
                message = $"Removed the router's mapping of TCP {mapping.PublicPort}.";
            }
            catch (Exception ex)
            {
                message = $"Port forwarding is off, but the router kept TCP {mapping.PublicPort}: {Reason(ex)}";
            }
        }
        if (Status.State != UpnpState.Disabled) SetStatus(new UpnpStatus(UpnpState.Disabled, message));
    }

    /// <summary>
    /// True for addresses that are not reachable from the internet: RFC 1918, 100.64.0.0/10
    /// (carrier-grade NAT), loopback, link-local and IPv6 unique-local.
    /// </summary>
    public static bool IsPrivate(IPAddress address)
    {
        if (address.IsIPv4MappedToIPv6) address = address.MapToIPv4();
        if (IPAddress.IsLoopback(address)) return true;
        if (address.AddressFamily == AddressFamily.InterNetworkV6)
            return address.IsIPv6LinkLocal || address.IsIPv6UniqueLocal;
        byte[] b = address.GetAddressBytes();
        return b[0] == 10 || (b[0] == 172 && (b[1] & 0xF0) == 16) || (b[0] == 192 && b[1] == 168)
            || (b[0] == 100 && (b[1] & 0xC0) == 64) || (b[0] == 169 && b[1] == 254);
    }

    public ValueTask DisposeAsync() => new(UnmapPortAsync());

    /// <summary>
    /// Searches over UPnP and NAT-PMP until the first router answers, or returns null after
    /// <see cref="SearchTimeout"/>. Mono.Nat's discovery is process-wide, so searches must not overlap.
    /// </summary>
    private static async Task<INatDevice?> FindRouterAsync(CancellationToken cancellationToken)
    {
        var found = new TaskCompletionSource<INatDevice>(TaskCreationOptions.RunContinuationsAsynchronously);
        EventHandler<DeviceEventArgs> onFound = (_, e) => found.TrySetResult(e.Device);
        NatUtility.DeviceFound += onFound;
        try
        {
            NatUtility.StartDiscovery(NatProtocol.Upnp, NatProtocol.Pmp);
            return await found.Task.WaitAsync(SearchTimeout, cancellationToken).ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            return null;
        }
        finally
        {
            NatUtility.StopDiscovery();
            NatUtility.DeviceFound -= onFound;
        }
    }

    private static string Reason(Exception ex) =>
        ex is MappingException mapping ? mapping.ErrorText : ex.Message;

    private UpnpStatus SetStatus(UpnpStatus status)
    {
        Status = status;
        StatusChanged?.Invoke(status);
        return status;
    }
}
