using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using FileServer.Core;
using FileServer.Core.Configuration;

namespace FileServer.Core.Tests;

/// <summary>
/// A ServerHost started as the program starts it: a settings file in a temp folder, one share,
/// 127.0.0.1 on a free port, Debian's ffmpeg, and no firewall or mDNS unless a test turns them on.
/// </summary>
internal sealed class TestServer : IAsyncDisposable
{
    public string Root { get; } = Directory.CreateTempSubdirectory("gfs-test-").FullName;
    public string ShareDir => Path.Combine(Root, "share");
    public string SettingsPath => Path.Combine(Root, "settings.json");
    public List<string> Log { get; } = [];
    public ServerHost Host { get; private set; } = null!;
    public ServerSettings Settings => Host.Settings;
    public HttpClient Client { get; private set; } = null!;

    public TestServer() => Directory.CreateDirectory(ShareDir);

    /// <summary>Writes the settings file and builds a host on it, without starting.</summary>
    public ServerHost Create(Action<ServerSettings>? configure = null)
    {
        var settings = new ServerSettings
        {
            BindAddress = "127.0.0.1",
            EnableMdns = false,
            EnableFirewallRule = false,
            Http = new EndpointSettings { Enabled = true, Port = FreePort() },
            Shares = [new ShareDefinition { Id = "media", Name = "Media", Path = ShareDir }],
            Transcode = new TranscodeSettings { FfmpegPath = "/usr/bin/ffmpeg", FfprobePath = "/usr/bin/ffprobe" },
        };
        configure?.Invoke(settings);
        new SettingsStore(SettingsPath).Save(settings);
        Host = new ServerHost(new SettingsStore(SettingsPath));
        Host.LogMessage += message => { lock (Log) Log.Add(message); };
        var handler = new HttpClientHandler
        {
            UseCookies = false,
            ServerCertificateCustomValidationCallback = HttpClientHandler.DangerousAcceptAnyServerCertificateValidator,
        };
        Client = new HttpClient(handler) { BaseAddress = new Uri($"{Host.Settings.PrimaryScheme}://127.0.0.1:{Host.Settings.PrimaryPort}") };
        return Host;
    }

    public async Task<TestServer> StartAsync(Action<ServerSettings>? configure = null)
    {
        Create(configure);
        await Host.StartAsync();
        return this;
    }

    public static Task<TestServer> RunAsync(Action<ServerSettings>? configure = null) => new TestServer().StartAsync(configure);

    public string LogText { get { lock (Log) return string.Join("\n", Log); } }

    /// <summary>Writes a file below the share, creating its folders.</summary>
    public string WriteFile(string relative, string content = "hello")
    {
        string path = Path.Combine(ShareDir, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, content);
        return path;
    }

    /// <summary>Makes media with ffmpeg from lavfi sources, e.g. "-f lavfi -i testsrc=d=2 out.mp4".</summary>
    public string MakeMedia(string relative, params string[] arguments)
    {
        string path = Path.Combine(ShareDir, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var start = new ProcessStartInfo("/usr/bin/ffmpeg") { RedirectStandardError = true };
        foreach (string argument in new[] { "-hide_banner", "-loglevel", "error", "-y" }.Concat(arguments).Append(path))
            start.ArgumentList.Add(argument);
        using var process = Process.Start(start)!;
        string error = process.StandardError.ReadToEnd();
        process.WaitForExit();
        Assert.True(process.ExitCode == 0, error);
        return path;
    }

    /// <summary>Fails unless the test runs in a namespace with loopback only, so nothing reaches a real network.</summary>
    public static void RequireNetworkNamespace() =>
        Assert.True(System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces()
            .All(nic => nic.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Loopback),
            "This test multicasts or binds every interface: run it inside unshare -n as .ci/run does.");

    public static int FreePort()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    public async ValueTask DisposeAsync()
    {
        Client?.Dispose();
        if (Host != null) await Host.DisposeAsync();
        try { Directory.Delete(Root, recursive: true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}
