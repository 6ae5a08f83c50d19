/*
 * Checks that SettingsStore.Load migrates a version-one settings file into the separate Https and
 * Http sections and writes the migrated form back. It also checks that a failed rewrite leaves the
 * old file untouched while Load still returns the migrated settings, and that an unreadable file
 * is moved aside as .corrupt while defaults load. Each test instance gets its own temporary
 * directory, which Dispose removes with everything in it.
 */
using System.Text.Json;
using FileServer.Core.Configuration;

namespace FileServer.Core.Tests;

public class SettingsStoreTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("gfs-settings-").FullName;
    private string FilePath => Path.Combine(_dir, "settings.json");

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public void VersionOneFileIsMigratedAndRewritten()
    {
        File.WriteAllText(FilePath, """
            {"installationId":"0123456789abcdef0123456789abcdef","port":9000,"enableUpnp":true,
             "tls":{"enabled":true,"alsoServeHttp":true,"httpPort":9001},"serverName":"Golden File Server"}
            """);

        var settings = new SettingsStore(FilePath).Load();

        // The top-level port and UPnP flag move into Https because tls.enabled was true, while
        // tls.alsoServeHttp and tls.httpPort become Http, which does not take the UPnP flag; the
        // old default server name is replaced too.
        Assert.True(settings.Https is { Enabled: true, Port: 9000, EnableUpnp: true });
        Assert.True(settings.Http is { Enabled: true, Port: 9001, EnableUpnp: false });
        Assert.Equal("Gloss Media Server", settings.ServerName);
        using var rewritten = JsonDocument.Parse(File.ReadAllText(FilePath));
        Assert.False(rewritten.RootElement.TryGetProperty("port", out _));
        Assert.False(rewritten.RootElement.GetProperty("tls").TryGetProperty("enabled", out _));
        Assert.Equal(9000, rewritten.RootElement.GetProperty("https").GetProperty("port").GetInt32());

        // A rewrite that fails keeps the valid file and its settings, unmigrated for the next load.
        string version1 = """{"port":9000,"tls":{"enabled":true}}""";
        File.WriteAllText(FilePath, version1);
        // A directory at the .tmp path blocks the rewrite, so the file must stay exactly as
        // written and must not be treated as corrupt.
        Directory.CreateDirectory(FilePath + ".tmp");
        Assert.Equal(9000, new SettingsStore(FilePath).Load().Https.Port);
        Assert.Equal(version1, File.ReadAllText(FilePath));
        Assert.False(File.Exists(FilePath + ".corrupt"));
    }

    [Fact]
    public void CorruptFileIsKeptAsideAndDefaultsLoad()
    {
        File.WriteAllText(FilePath, "{ not json");

        var settings = new SettingsStore(FilePath).Load();

        Assert.Equal("{ not json", File.ReadAllText(FilePath + ".corrupt"));
        Assert.Equal(8420, settings.Http.Port);
        // Defaults include a generated token signing key, and a fresh settings file is written in
        // place of the one moved aside.
        Assert.False(string.IsNullOrEmpty(settings.TokenSigningKey));
        Assert.True(File.Exists(FilePath));
    }
}
