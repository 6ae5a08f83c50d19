using FileServer.Core;

namespace FileServer.App;

// SKELETON: compiles only; the desktop app issue fills it in.
public sealed class TrayManager : IDisposable
{
    public event Action? ShowRequested;
    public event Action? OpenRequested;
    public event Action? StartRequested;
    public event Action? StopRequested;
    public event Action? ExitRequested;
    public void Update(ServerState state, int port, string? url) { }
    public void Notify(string title, string text, System.Windows.Forms.ToolTipIcon icon) { }
    public static void OpenUrl(string url) { }
    public void Dispose() { }
}
