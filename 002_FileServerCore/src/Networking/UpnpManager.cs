using System.Net;

namespace FileServer.Core.Networking;

public sealed record UpnpStatus(UpnpState State, string Message, IPAddress? ExternalAddress = null, int? ExternalPort = null);

// SKELETON: compiles only; the port forwarding issue fills it in.
public sealed class UpnpManager : IAsyncDisposable
{
    public event Action<UpnpStatus>? StatusChanged;
    public UpnpStatus Status { get; private set; } = new(UpnpState.Disabled, "Port forwarding is off.");
    public Task<UpnpStatus?> MapPortAsync(int port, string installationId, CancellationToken cancellationToken)
    {
        Status = new UpnpStatus(UpnpState.Failed, "not implemented");
        StatusChanged?.Invoke(Status);
        return Task.FromResult<UpnpStatus?>(Status);
    }
    public Task UnmapPortAsync() => Task.CompletedTask;
    public static bool IsPrivate(IPAddress address) => true;
    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}
