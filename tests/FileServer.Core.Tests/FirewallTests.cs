/*
 * Tests the start-up and removal of Windows Firewall rules against a stub netsh. The constructor
 * puts the stub first on PATH and points NETSH_RULES at a temporary file where the stub records
 * rules. Dispose restores PATH and deletes the folder. Rules reads that file back, so each test
 * checks how many rules exist next to what the server logged.
 */
using System.Net;

namespace FileServer.Core.Tests;

/// <summary>
/// The firewall rule jobs against stubs/netsh, put first on PATH for this process. PATH is
/// process-wide, so these tests run alone.
/// </summary>
[CollectionDefinition(nameof(FirewallTests), DisableParallelization = true)]
[Collection(nameof(FirewallTests))]
public sealed class FirewallTests : IDisposable
{
    /// <summary>
    /// The PATH in force before the test, which is put back in front of the stub folder and
    /// restored by Dispose.
    /// </summary>
    private readonly string? _path = Environment.GetEnvironmentVariable("PATH");
    /// <summary>
    /// Each test instance gets a fresh temporary folder. The rules file itself is only created when
    /// something writes a rule.
    /// </summary>
    private readonly string _rules = Path.Combine(Directory.CreateTempSubdirectory("gfs-netsh-").FullName, "rules");

    public FirewallTests()
    {
        // Walks up parent folders from the test binaries until it finds one that contains a stubs
        // folder.
        string stubs = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(stubs, "stubs"))) stubs = Path.GetDirectoryName(stubs)!;
        // Putting the stub folder first makes a plain "netsh" resolve to the stub before any
        // system copy.
        Environment.SetEnvironmentVariable("PATH", Path.Combine(stubs, "stubs", "netsh") + Path.PathSeparator + _path);
        Environment.SetEnvironmentVariable("NETSH_RULES", _rules);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("PATH", _path);
        Environment.SetEnvironmentVariable("NETSH_RULES", null);
        // Deletes the temporary folder, and the rules file with it, after the environment has been
        // restored.
        Directory.Delete(Path.GetDirectoryName(_rules)!, recursive: true);
    }

    /// <summary>
    /// An empty array when no rule was ever written.
    /// </summary>
    private string[] Rules => File.Exists(_rules) ? File.ReadAllLines(_rules) : [];

    [Fact]
    public async Task StartAddsTheRuleOnceForEachEnabledPort()
    {
        await using var server = await TestServer.RunAsync(s => s.EnableFirewallRule = true);
        int port = server.Settings.Http.Port;
        Assert.Contains($"HTTP: Added the Windows Firewall rule \"Gloss Media Server (TCP {port})\"", server.LogText);

        // A stop and restart must find the existing rule and log that, not add a second one. Rules
        // then still holds one line.
        await server.Host.StopAsync();
        await server.Host.StartAsync();

        Assert.Contains($"HTTP: The Windows Firewall rule \"Gloss Media Server (TCP {port})\" already exists.", server.LogText);
        Assert.Single(Rules);
    }

    [Fact]
    public async Task RemoveFirewallRuleRemovesTheHttpAndHttpsRules()
    {
        await using var server = await TestServer.RunAsync(s =>
        {
            s.EnableFirewallRule = true;
            // HTTPS on a free port gives a second enabled endpoint, so start must add two rules.
            s.Https = new() { Enabled = true, Port = TestServer.FreePort() };
        });
        Assert.Equal(2, Rules.Length);

        // Removal must report success and leave the rules file empty.
        var result = await server.Host.RemoveFirewallRuleAsync();

        Assert.True(result.Success, result.Message);
        Assert.Empty(Rules);
    }

    [Fact]
    public async Task WithoutNetshStartLogsTheFailureAndServes()
    {
        // PATH now holds only the temporary folder, so neither the stub nor a system netsh can be
        // found.
        Environment.SetEnvironmentVariable("PATH", Path.GetDirectoryName(_rules));

        await using var server = await TestServer.RunAsync(s => s.EnableFirewallRule = true);

        Assert.Contains("Firewall (HTTP): netsh could not be run", server.LogText);
        // A failure to run netsh is only logged. The host still reaches Running and serves
        // /api/meta.
        Assert.Equal(ServerState.Running, server.Host.State);
        Assert.Equal(HttpStatusCode.OK, (await server.Client.GetAsync("/api/meta")).StatusCode);
    }
}
