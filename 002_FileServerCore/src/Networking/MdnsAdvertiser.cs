namespace FileServer.Core.Networking;

// SKELETON: compiles only; the mDNS issue fills it in.
public sealed class MdnsAdvertiser : IDisposable
{
    public bool IsAdvertising { get; private set; }
    public string? InstanceName { get; private set; }
    public string? HostName { get; private set; }
    public static string GetStableHostName(string installationId) => $"gfs-{installationId[..12]}.local";
    public string Start(string serverName, string installationId, int port, bool https, bool transcodingAvailable) =>
        "mDNS: not implemented";
    public void Stop() { }
    public void Dispose() { }
}
