using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using FileServer.Core;

namespace FileServer.App;

/// <summary>
/// The notification-area icon, a stock system icon whose tooltip and menu follow the server state.
/// It only raises events; App connects them to the window and the ServerHost.
/// </summary>
public sealed class TrayManager : IDisposable
{
    private readonly NotifyIcon _icon;
    private readonly ContextMenuStrip _menu = new();
    private readonly ToolStripItem _open;
    private readonly ToolStripItem _start;
    private readonly ToolStripItem _stop;

    public TrayManager()
    {
        _menu.Items.Add("Show window", null, (_, _) => ShowRequested?.Invoke());
        _open = _menu.Items.Add("Open in browser", null, (_, _) => OpenRequested?.Invoke());
        _menu.Items.Add(new ToolStripSeparator());
        _start = _menu.Items.Add("Start server", null, (_, _) => StartRequested?.Invoke());
        _stop = _menu.Items.Add("Stop server", null, (_, _) => StopRequested?.Invoke());
        _menu.Items.Add(new ToolStripSeparator());
        _menu.Items.Add("Exit", null, (_, _) => ExitRequested?.Invoke());
        _icon = new NotifyIcon { Icon = SystemIcons.Application, Text = "Gloss Media Server", ContextMenuStrip = _menu, Visible = true };
        _icon.DoubleClick += (_, _) => ShowRequested?.Invoke();
    }

    public event Action? ShowRequested;
    public event Action? OpenRequested;
    public event Action? StartRequested;
    public event Action? StopRequested;
    public event Action? ExitRequested;

    /// <summary>Start is offered when the server is not running, Stop and Open when it is.</summary>
    public void Update(ServerState state, int port, string? url)
    {
        bool running = state == ServerState.Running;
        string detail = state switch
        {
            ServerState.Running => $"Running at {url ?? $"port {port}"}",
            ServerState.Starting => "Starting...",
            ServerState.Stopping => "Stopping...",
            ServerState.Faulted => "Not running",
            _ => "Stopped",
        };
        _icon.Text = $"Gloss Media Server\n{detail}";
        _open.Visible = _stop.Visible = running;
        _start.Visible = !running;
    }

    /// <summary>Shows a balloon from the icon.</summary>
    public void Notify(string title, string text, ToolTipIcon icon) => _icon.ShowBalloonTip(5000, title, text, icon);

    /// <summary>Opens the URL in the default browser.</summary>
    public static void OpenUrl(string url) => Process.Start(new ProcessStartInfo(url) { UseShellExecute = true })?.Dispose();

    public void Dispose()
    {
        // Hidden first, or the icon lingers in the notification area until the mouse passes over it.
        _icon.Visible = false;
        _icon.Dispose();
        _menu.Dispose();
    }
}
